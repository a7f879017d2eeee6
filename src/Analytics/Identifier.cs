/*
 * Supplies one random identifier per user profile. After the first call it is held in a static
 * field; before that it is read from a file under a fixed folder in application data, or created
 * as a new GUID and saved when the file is missing or unreadable.
 */
using System;
using System.IO;

namespace Saturn.Analytics{
    public class Identifier
    {
        private static string? identifier;
        public static string GetIdentifier()
        {
            // After the first call in this process, the cached value is returned without touching
            // the disk.
            if (identifier != null)
            {
                return identifier;
            }

            var location = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Talmevik",
                "identifier"
            );

            // Read failures fall through to creating a new identifier, which then overwrites the
            // unreadable file if it can.
            try
            {
                if (File.Exists(location))
                {
                    identifier = File.ReadAllText(location);
                    return identifier;
                }
            }
            catch { }
            return CreateIdentifier(location);
        }

        private static string CreateIdentifier(string location)
        {
            identifier = Guid.NewGuid().ToString();

            // If the folder or file cannot be written, the GUID is still cached and returned, so a
            // later process generates a different one.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(location));
                File.WriteAllText(location, identifier);
            }
            catch { }

            return identifier;
        }
    }  
}
