/*
 * Parses scenery.cfg once in the constructor into preamble lines and ordered sections, each kept
 * as a header with its raw lines. Rebuild removes area sections whose Local folder is gone, and
 * Save writes everything back with areas renumbered from 1. Blank lines are dropped on reading;
 * Save puts one before each section.
 */
using Saturn.Models;

namespace Saturn.Utilities.Configuration.Scenery
{
    /// <summary>
    /// The simulator's scenery.cfg: a [General] section and one [Area.N] section per scenery area.
    /// </summary>
    internal class SceneryConfiguration : ISceneryConfiguration
    {
        private readonly string simulatorPath;
        private readonly string configPath;
        private readonly List<string> preamble = new();
        private readonly List<(string Header, List<string> Lines)> sections = new();

        public SceneryConfiguration(Simulator simulator, List<string> libraries)
        {
            simulatorPath = simulator.Path;
            configPath = Path.Combine(simulatorPath, "scenery.cfg");

            // Lines before the first header go to the preamble; each header starts a new list that
            // gathers the lines after it.
            var current = preamble;
            foreach (var line in File.ReadAllLines(configPath))
            {
                var trimmed = line.Trim();
                if (trimmed.Length == 0)
                    continue;

                if (trimmed.StartsWith('[') && trimmed.EndsWith(']'))
                {
                    current = new List<string>();
                    sections.Add((trimmed, current));
                    continue;
                }

                current.Add(line);
            }
        }

        /// <summary>
        /// Drops the areas whose Local folder no longer exists.
        /// </summary>
        public void Rebuild()
        {
            sections.RemoveAll(s => IsArea(s.Header) && LocalFolderIsMissing(s.Lines));
        }

        public void Save(bool paddedAreaIndex = false)
        {
            var output = new List<string>(preamble);
            var area = 0;
            foreach (var (header, lines) in sections)
            {
                if (output.Count > 0)
                    output.Add("");

                // Areas are numbered by position: after [Area.002] of three is removed, the old
                // [Area.003] is written as [Area.002], or [Area.2] unpadded; other headers stay as
                // read.
                output.Add(IsArea(header) ? "[Area." + (++area).ToString(paddedAreaIndex ? "000" : "0") + "]" : header);
                output.AddRange(lines);
            }

            File.WriteAllLines(configPath, output);
        }

        private static bool IsArea(string header) => header.StartsWith("[Area.", StringComparison.OrdinalIgnoreCase);

        private bool LocalFolderIsMissing(List<string> lines)
        {
            var local = lines.Select(l => l.Split('=', 2))
                .FirstOrDefault(kv => kv.Length == 2 && kv[0].Trim().Equals("Local", StringComparison.OrdinalIgnoreCase));
            // An area with no Local key is kept.
            if (local == null)
                return false;

            var folder = local[1].Trim().Replace('\\', Path.DirectorySeparatorChar);
            // A relative value resolves against the simulator folder, e.g. "Scenery\World" becomes
            // the simulator's Scenery/World.
            return !Directory.Exists(Path.IsPathRooted(folder) ? folder : Path.Combine(simulatorPath, folder));
        }
    }
}
