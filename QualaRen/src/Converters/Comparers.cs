using ActDataModels.Models;

namespace QualaRen.Converters;

/// <summary>
/// Orders "Name (skills)" list lines by name in the current culture.
/// </summary>
public class NamesWithSkillsComparer : IComparer<string>
{
	public int Compare(string x, string y) => string.Compare(x, y, StringComparison.CurrentCultureIgnoreCase);
}

/// <summary>
/// Orders crew members on the way by their arrival time (the first, trimmed enrollment), then by name.
/// </summary>
public class CrewMemberOntheWayItemComparer : IComparer<CrewMember>
{
	public int Compare(CrewMember x, CrewMember y)
	{
		int byTime = Nullable.Compare(x?.Enrollments.FirstOrDefault()?.EstimatedArriveTime, y?.Enrollments.FirstOrDefault()?.EstimatedArriveTime);
		return byTime != 0 ? byTime : string.Compare(x?.Name, y?.Name, StringComparison.CurrentCultureIgnoreCase);
	}
}
