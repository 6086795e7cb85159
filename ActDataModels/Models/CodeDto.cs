namespace ActDataModels.Models
{
    /// <summary>
    /// Stored row shapes that the entity classes of this library derive from.
    /// </summary>
    public class CodeDto
    {
        public int Id { get; set; }
        /// <summary>
        /// Display text of the code, e.g. a skill's short name.
        /// </summary>
        public string? Name { get; set; }
    }
}
