using ActDataModels.Models;

namespace QualaRen.Models;

/// <summary>
/// A group with its enrollment numbers attached.
/// </summary>
public class Station : Group
{
	public EnrollmentNumberDto EnrollmentNumbers { get; set; }
}
