/*
 * Groups an add-on XML file, a product configuration file and a path into one value type.
 */
using Orbx.Utilities.Models.Configuration;
using Saturn.Utilities.Configuration.AddonXml;

namespace Saturn.Jobs.SyncSimulator;

internal struct SimConfigPair
{
    public AddonXmlFile AddOnXml { get; set; }
    public ProductConfigurationFile Config { get; set; }
    public string Path { get; set; }
}
