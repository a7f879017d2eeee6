/*
 * A terrain configuration entry exposes both a list of entry strings and a text value.
 */
using System.Collections.Generic;

namespace Saturn.Utilities.Configuration.Terrain.EntryTypes
{
    public interface IConfigEntry
    {
        List<string> Entries { get; set; }
        string Text { get; set; }
    }
}
