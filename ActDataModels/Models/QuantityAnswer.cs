/*
 * Pairs an optional answer text with an optional quantity; both can be null.
 */
namespace ActDataModels.Models
{
    public record QuantityAnswer
    {
        public string? AnswerText { get; set; }
        public int? Quantity { get; set; }
    }
}
