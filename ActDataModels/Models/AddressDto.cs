namespace ActDataModels.Models
{
    /// <summary>
    /// Address of a reverse search hit.
    /// </summary>
    public class AddressDto
    {
        public string? StreetNameAndNumber { get; set; }
        public string? StreetName { get; set; }
        public string? Municipality { get; set; }
    }
}
