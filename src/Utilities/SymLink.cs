namespace Saturn.Utilities
{
    public static class SymLink
    {
        /// <summary>
        /// Makes link a directory symbolic link to target.
        /// </summary>
        public static void Create(string link, string target)
        {
            Directory.CreateSymbolicLink(link, target);
        }
    }
}
