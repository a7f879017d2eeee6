namespace Talmevik.Utilities
{
    public static class JsonConverter
    {
        /// <summary>
        /// Deserializes with System.Text.Json rather than Newtonsoft.
        /// </summary>
        public static T DeserializNative<T>(string json) => System.Text.Json.JsonSerializer.Deserialize<T>(json);
    }
}
