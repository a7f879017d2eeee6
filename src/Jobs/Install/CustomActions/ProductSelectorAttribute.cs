using Buildr.Proto.Protocols;

namespace Saturn.Jobs.Install.CustomActions
{
    /// <summary>
    /// Says which products an install action serves, and in which install and uninstall stage.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ProductSelectorAttribute : Attribute
    {
        public string Name { get; set; }
        public string Slug { get; set; }
        public string PlatformSlug { get; set; }
        public string SimulatorSlug { get; set; }
        public InstallStage InstallStage { get; set; }
        public InstallStage UninstallStage { get; set; }
    }
}
