using Newtonsoft.Json;
using Saturn.Models;

namespace Saturn.Utilities.Configuration
{
    /// <summary>
    /// Products that disabled simulator files are recorded in disabled-files.json at the root of the
    /// simulator or of a library: product slug to paths relative to the simulator folder. A disabled
    /// file sits beside its original name with ".disabled" appended.
    /// </summary>
    public class DisableFileMutator
    {
        private const string RecordFileName = "disabled-files.json";
        private readonly Simulator simulator;
        private readonly List<string> folders;
        private readonly Dictionary<string, Dictionary<string, List<string>>> records = new();

        public DisableFileMutator(Simulator simulator, List<string> libraries)
        {
            this.simulator = simulator;
            folders = new List<string> { simulator.Path }.Concat(libraries).ToList();
        }

        public void LoadConfigs()
        {
            foreach (var folder in folders)
            {
                var recordPath = Path.Combine(folder, RecordFileName);
                if (File.Exists(recordPath))
                    records[recordPath] = JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(File.ReadAllText(recordPath)) ?? new();
            }
        }

        /// <summary>
        /// Renames the product's disabled files back and removes it from every record that held it.
        /// </summary>
        public void RestoreMutation(string slug)
        {
            foreach (var (recordPath, record) in records)
            {
                if (!record.Remove(slug, out var paths))
                    continue;

                foreach (var relativePath in paths)
                {
                    var original = Path.Combine(simulator.Path, relativePath.Replace('\\', Path.DirectorySeparatorChar));
                    if (File.Exists(original + ".disabled") && !File.Exists(original))
                        File.Move(original + ".disabled", original);
                }

                File.WriteAllText(recordPath, JsonConvert.SerializeObject(record, Formatting.Indented));
            }
        }
    }
}
