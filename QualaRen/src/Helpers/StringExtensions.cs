using System.Text.RegularExpressions;

namespace QualaRen.Helpers;

public static class StringExtensions
{
	/// <summary>
	/// "RoleUnit" gives "Role Unit".
	/// </summary>
	public static string SplitCamelCase(this string text) =>
		text == null ? null : Regex.Replace(text, "(?<=[a-zäöå])(?=[A-ZÄÖÅ])", " ");
}
