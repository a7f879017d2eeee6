namespace Talmevik.Utilities.Models.Configuration
{
    /// <summary>
    /// A product's central configuration file: the paths it placed in the simulator.
    /// </summary>
    public class ProductConfigurationFile
    {
        public List<ProductConfigurationEntry> Entries { get; set; } = new();
    }

    public class ProductConfigurationEntry
    {
        public string Path { get; set; }
    }
}
