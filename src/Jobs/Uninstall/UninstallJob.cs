/*
 * One uninstall read from a job file: product and platform slugs, the install location, the
 * simulator and its library folders, options, and the file lists in LegacyProductUninstallData.
 */
using Saturn.Interfaces;
using Saturn.Models;

namespace Saturn.Jobs.Uninstall
{
    public class UninstallJob : IJob
    {
        public int ID { get; set; }
        public string Slug { get; set; }
        public string PlatformSlug { get; set; }
        public InstallType InstallType { get; set; }
        public string InstallationPath { get; set; }
        public Simulator Simulator { get; set; }
        /// <summary>
        /// Empty by default, so a job file that leaves the key out yields no libraries rather than
        /// null.
        /// </summary>
        public List<string> Libraries { get; set; } = new();
        public ConfigurationOptions Configuration { get; set; } = new();
        public LegacyProductUninstallData LegacyProductUninstallData { get; set; } = new();
        /// <summary>
        /// Set when the product is uninstalled to move it into a library.
        /// </summary>
        public bool IsMigrationUninstall { get; set; }
    }
}
