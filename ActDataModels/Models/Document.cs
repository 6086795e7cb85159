/*
 * Holds a file as its type plus its content as a Base64 string.
 */
namespace ActDataModels.Models;

public class Document
{
	public string? FileType { get; set; }
	public string? Base64EncodedData { get; set; }
}
