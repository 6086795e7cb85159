namespace ActDataModels.Models
{
    /// <summary>
    /// Push notification block (shown by the phone's system).
    /// </summary>
    public class Notification
    {
        public string? title { get; set; }
        public string? body { get; set; }
        public string? badge { get; set; }
        public string? sound { get; set; }
        public string? click_action { get; set; }
    }
}
