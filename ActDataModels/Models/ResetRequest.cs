/*
 * Carries an email and a second email field for a reset request; both start as empty strings, not
 * null.
 */
namespace ActDataModels.Models;

public class ResetRequest
{
	public string Email { get; set; } = string.Empty;
	public string ValidateEmail { get; set; } = string.Empty;
}
