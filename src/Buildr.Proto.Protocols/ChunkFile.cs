namespace Buildr.Proto.Protocols
{
    /// <summary>
    /// One file of a product: a chunk entry named by its MD5 hash, written to every relative path.
    /// </summary>
    public class ChunkFile
    {
        public string HashMd5 { get; set; }
        public List<string> RelativePath { get; set; } = new();
        /// <summary>
        /// Unix seconds.
        /// </summary>
        public long ModifiedDate { get; set; }
    }
}
