/*
 * One route wrapping an optional Summary, so readers must check it for null before using it.
 */
namespace ActDataModels.Models
{
    public class Route
    {
        public Summary? Summary { get; set; }
    }
}
