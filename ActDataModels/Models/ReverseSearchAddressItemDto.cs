/*
 * Describes a reverse address search result: address items, each with an address, a position
 * string and road use, plus the query time.
 */
namespace ActDataModels.Models;

public class ReverseSearchAddressResultDto
{
    public ReverseSearchAddressItemDto[]? Addresses { get; set; }
    public int QueryTime { get; set; }
}

public class ReverseSearchAddressItemDto
{
    public AddressDto? Address { get; set; }
    public string? position { get; set; }
    public object[]? roadUse { get; set; }
}
