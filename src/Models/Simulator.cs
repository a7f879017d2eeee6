namespace Saturn.Models
{
    public class Simulator
    {
        public string Path { get; set; }
        /// <summary>
        /// The simulator's own slug, e.g. "msfs" or "p3dv5".
        /// </summary>
        public string Abbreviation { get; set; }
        /// <summary>
        /// The platform it is built on, e.g. "esp" or "xp".
        /// </summary>
        public string Base { get; set; }
        public List<string> AddonConfigPaths { get; set; } = new();
    }
}
