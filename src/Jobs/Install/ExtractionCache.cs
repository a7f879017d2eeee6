/*
 * Records which chunk zips were extracted, keyed by LocalPath, in a JSON file that is loaded once
 * in the constructor and rewritten in full on every AddEntry. One lock guards the dictionary, so
 * extraction work on several threads can query, add and total at once.
 */
using Newtonsoft.Json;
using Saturn.Models;

namespace Saturn.Jobs.Install
{
    /// <summary>
    /// A JSON file mapping each extracted chunk's LocalPath to the number of relevant paths it wrote.
    /// </summary>
    public class ExtractionCache
    {
        private readonly string path;
        private readonly Dictionary<string, int> entries = new();
        private readonly object locker = new();

        public ExtractionCache(string path)
        {
            this.path = path;
            if (File.Exists(path))
                entries = JsonConvert.DeserializeObject<Dictionary<string, int>>(File.ReadAllText(path)) ?? entries;
        }

        public int RelevantPathsExtracted
        {
            get
            {
                lock (locker)
                    return entries.Values.Sum();
            }
        }

        public bool Contains(InboundChunk chunk)
        {
            lock (locker)
                return entries.ContainsKey(chunk.LocalPath);
        }

        public void AddEntry(InboundChunk chunk)
        {
            lock (locker)
            {
                // Example: a chunk whose two relevant files go to 3 paths and 1 path stores 4;
                // adding the same LocalPath again overwrites that count rather than adding to it.
                entries[chunk.LocalPath] = chunk.RelevantFiles.Sum(f => f.RelativePath.Count);
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                File.WriteAllText(path, JsonConvert.SerializeObject(entries));
            }
        }
    }
}
