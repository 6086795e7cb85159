/*
 * Links a crew member to an optional user link, skills, enrollments, survey links, survey answers
 * and unavailable schedules. Every collection starts empty instead of null.
 */
namespace ActDataModels.Models;

public class CrewMember : CrewMemberDto
{
    public virtual UserCrewMember? UserCrewMemberSingle { get; }
    /// <summary>
    /// Skills and UnavailableSchedules have setters, so the whole collection can be replaced; the
    /// other collections can only be changed in place.
    /// </summary>
    public virtual ICollection<Skill> Skills { get; set; } = new List<Skill>();

    public virtual List<Enrollment> Enrollments { get; } = new();

    public virtual ICollection<SurveyCrewMember> SurveyCrewMembers { get; } = new List<SurveyCrewMember>();
    public virtual ICollection<SurveyAnswer> SurveyAnswers { get; } = new List<SurveyAnswer>();

    public virtual ICollection<UnavailableScheduleCrewMember> UnavailableSchedules { get; set; } = new List<UnavailableScheduleCrewMember>();
}
