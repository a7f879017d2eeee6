/*
 * Holds one download's analytics fields. The user value is not stored: it is read from Identifier
 * on each access.
 */
using System.Text.Json.Serialization;

namespace Saturn.Analytics{
    public class DownloadInformation{
        public string user { get => Identifier.GetIdentifier(); }
        public string source { get; set; }
        public string file { get; set; }
        public long size { get; set; }
        public int response { get; set; }
        public double duration { get; set; }
        public bool fresh { get; set; }

        public override string ToString(){
            // Renders as source/file followed by response, size and duration, separated by spaces,
            // for example "cdn/a.bin 206 2000 1.5".
            return $"{source}/{file} {response} {size} {duration}";
        }
    }
}
