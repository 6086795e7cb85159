namespace ActDataModels.Models
{
    /// <summary>
    /// Push data block (read by the app).
    /// </summary>
    public class Data
    {
        public string? title { get; set; }
        public string? message { get; set; }
        public string? object_type { get; set; }
        public string? is_critical { get; set; }
    }
}
