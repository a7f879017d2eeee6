/*
 * File lists and names for an uninstall; each list starts empty, so a job file may leave it out.
 */
namespace Saturn.Models
{
    public class LegacyProductUninstallData
    {
        public List<string> UninstallMiscFiles { get; set; } = new();
        public List<string> ScenerylibFiles { get; set; } = new();
        public List<string> ManualFiles { get; set; } = new();
        public string VersionFileName { get; set; }
        public string ConfigureFile { get; set; }
    }
}
