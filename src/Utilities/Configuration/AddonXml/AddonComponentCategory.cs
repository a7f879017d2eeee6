/*
 * Lists add-on component categories by name, from Autogen through Weather, numbered 0 to 14.
 */
namespace Saturn.Utilities.Configuration.AddonXml
{
    public enum AddonComponentCategory
    {
        Autogen,
        DLL,
        EXE,
        Effects,
        Fonts,
        Gauges,
        Sound,
        Scaleform,
        Scenarios,
        Scenery,
        Scripts,
        ShadersHLSL,
        SimObjects,
        Texture,
        Weather
    }
}
