/*
 * Holds string keys for supported platforms and the kinds of install an item can be.
 */
using Newtonsoft.Json.Linq;
using Talmevik.Utilities;
using Saturn.Downloader;
using Saturn.Jobs.Install;
using Saturn.Jobs.Uninstall;
using Saturn.Messages.Core;
using System.Collections.Concurrent;


namespace Saturn.Models
{
    /// <summary>
    /// Each key is a lowercase string. Because the members are const, they are read as
    /// SimulatorPlatforms.XP and so on without an instance of the struct.
    /// </summary>
    public struct SimulatorPlatforms
    {
        public const string XP = "xp";
        public const string ESP = "esp";
        public const string AFS = "afs";
        public const string FSX = "fsx";
        public const string FSXSE = "fsxse";
        public const string P3DV1 = "p3dv1";
        public const string P3DV2 = "p3dv2";
        public const string P3DV3 = "p3dv3";
        public const string P3DV4 = "p3dv4";
        public const string XP11 = "xp11";
        public const string AFS2 = "afs2";
        public const string P3DV5 = "p3dv5";
        public const string XP12 = "xp12";
        public const string MSFS = "msfs";
        public const string P3DV6 = "p3dv6";
        public const string TWRSIM = "twrsim";
        public const string MSFS24 = "msfs24";
        public const string DCS = "dcs";    
    }

    /// <summary>
    /// The numeric values follow declaration order, from Simulator at 0 to Legacy at 3; the default
    /// value is Simulator.
    /// </summary>
    public enum InstallType
    {
        Simulator,
        Library,
        Custom,
        Legacy
    }
}
