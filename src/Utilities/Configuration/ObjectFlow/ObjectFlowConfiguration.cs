namespace Saturn.Utilities.Configuration.ObjectFlow
{
    /// <summary>
    /// objectflow.cfg lists the ObjectFlow scripts (*.xml) present in the simulator's ObjectFlow folder.
    /// </summary>
    public class ObjectFlowConfiguration
    {
        private readonly string objectFlowPath;
        private List<string> scripts = new();

        public ObjectFlowConfiguration(string simulatorPath)
        {
            // The Scripts folder that the uninstall runner deletes configure files from.
            objectFlowPath = Path.Combine(simulatorPath, "ORBX", "Scripts", "ObjectFlow");
        }

        public void Rebuild()
        {
            scripts = Directory.Exists(objectFlowPath)
                ? Directory.GetFiles(objectFlowPath, "*.xml").Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal).ToList()
                : new List<string>();
        }

        public void Save()
        {
            if (!Directory.Exists(objectFlowPath))
                return;

            File.WriteAllLines(Path.Combine(objectFlowPath, "objectflow.cfg"), scripts);
        }
    }
}
