namespace Saturn.Models
{
    public class Product
    {
        public string Slug { get; set; }
        /// <summary>
        /// Action names matched against ProductSelector.Name.
        /// </summary>
        public List<string> CustomActions { get; set; } = new();
    }
}
