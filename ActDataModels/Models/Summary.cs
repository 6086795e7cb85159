namespace ActDataModels.Models
{
    /// <summary>
    /// Travel summary of a route or leg; the duration is sent as "hh:mm:ss".
    /// </summary>
    public class Summary
    {
        public TimeSpan? TravelTimeDuration { get; set; }
    }
}
