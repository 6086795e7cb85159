using System.Globalization;
using ActDataModels.Models;

namespace QualaRen.Helpers;

/// <summary>
/// A UTC time from the API shown in the phone's local time; null passes through.
/// </summary>
public class UtcToLocalDateTimeConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
		value is DateTime time ? DateTime.SpecifyKind(time, DateTimeKind.Utc).ToLocalTime() : value;

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>
/// The names of the stations a mission is linked to, e.g. "Asema 1, Asema 2".
/// </summary>
public class GroupMissionListToGroupnameStringConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
		value is IEnumerable<GroupMission> groupMissions
			? string.Join(", ", groupMissions.Select(gm => gm.Group?.Name).Where(n => !string.IsNullOrEmpty(n)).Distinct())
			: string.Empty;

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>
/// One line of the on-the-way list: name, skills and the arrival time of the crew member's
/// enrollment in local time, e.g. "Matti Virtanen (SL, KU) 14:05".
/// </summary>
public class CrewMemberToOnTheWayListItemStringConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		if (value is not CrewMember crewMember)
			return string.Empty;
		string text = crewMember.Name;
		string skills = GetUserSkillsString(crewMember);
		if (skills.Length > 0)
			text += " (" + skills + ")";
		DateTime? arrival = crewMember.Enrollments.FirstOrDefault()?.EstimatedArriveTime;
		if (arrival != null)
			text += " " + arrival.Value.ToLocalTime().ToString("HH:mm");
		return text;
	}

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();

	/// <summary>
	/// The crew member's skill codes separated by commas; "" when there are none.
	/// </summary>
	public static string GetUserSkillsString(CrewMember cm) =>
		string.Join(", ", (cm?.Skills ?? []).Select(s => s.Code?.Name).Where(n => !string.IsNullOrEmpty(n)));
}
