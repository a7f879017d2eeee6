namespace Saturn.Utilities.XPlane
{
    /// <summary>
    /// Keeps Custom Scenery/scenery_packs.ini in step with the folders in Custom Scenery.
    /// </summary>
    public class XPlaneSceneryPacks
    {
        private const string CustomSceneryPrefix = "Custom Scenery/";
        private readonly string customSceneryPath;
        private readonly string sceneryPacksPath;

        public XPlaneSceneryPacks(string simulatorPath)
        {
            customSceneryPath = Path.Combine(simulatorPath, "Custom Scenery");
            sceneryPacksPath = Path.Combine(customSceneryPath, "scenery_packs.ini");
        }

        /// <summary>
        /// Listed packs keep their order and state while their folder exists; packs of removed
        /// folders are dropped, entries outside Custom Scenery stay, and new folders are added
        /// enabled at the end.
        /// </summary>
        public void SaveSceneryPacks()
        {
            var folders = Directory.Exists(customSceneryPath)
                ? Directory.GetDirectories(customSceneryPath).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal).ToList()
                : new List<string>();
            var lines = new List<string> { "I", "1000 Version", "SCENERY", "" };
            var listed = new HashSet<string>();

            if (File.Exists(sceneryPacksPath))
            {
                foreach (var line in File.ReadAllLines(sceneryPacksPath).Where(l => l.StartsWith("SCENERY_PACK")))
                {
                    var folder = CustomSceneryFolder(line);
                    if (folder != null && !folders.Contains(folder))
                        continue;

                    if (folder != null)
                        listed.Add(folder);
                    lines.Add(line);
                }
            }

            lines.AddRange(folders.Where(f => !listed.Contains(f)).Select(f => "SCENERY_PACK " + CustomSceneryPrefix + f + "/"));
            Directory.CreateDirectory(customSceneryPath);
            File.WriteAllLines(sceneryPacksPath, lines);
        }

        private static string? CustomSceneryFolder(string line)
        {
            var path = line.Substring(line.IndexOf(' ') + 1).Trim().Replace('\\', '/');
            if (!path.StartsWith(CustomSceneryPrefix))
                return null;

            return path.Substring(CustomSceneryPrefix.Length).Split('/')[0];
        }
    }
}
