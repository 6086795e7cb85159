/*
 * Holds one navigation color setting as an optional string.
 */
namespace ActDataModels.Models;

public class Theme
{
	public string? NavColor { get; set; }
}
