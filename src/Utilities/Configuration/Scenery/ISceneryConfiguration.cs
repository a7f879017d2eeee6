/*
 * Declares rebuild and save for scenery configurations, and the insertion points Title and Path.
 */
namespace Saturn.Utilities.Configuration.Scenery
{
    internal interface ISceneryConfiguration
    {
        void Rebuild();
        void Save(bool paddedAreaIndex = false);
    }

    public enum InsertionPoint
    {
        Title,
        Path
    }
}
