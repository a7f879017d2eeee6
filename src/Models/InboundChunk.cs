using Buildr.Proto.Protocols;

namespace Saturn.Models
{
    /// <summary>
    /// A chunk zip of the product: where it comes from, where it is kept, and the files it holds.
    /// </summary>
    public class InboundChunk
    {
        public string Url { get; set; }
        public string LocalPath { get; set; }
        public bool IsDownload { get; set; }
        public ChunkStage State { get; set; }
        public List<ChunkFile> RelevantFiles { get; set; } = new();
    }
}
