/*
 * Defines a snapshot of enrollment counts for one group at one time: people at the station, on the
 * way and rejected. Breakdowns by skill and by name go in lists marked NotMapped. Those lists are
 * excluded from database mapping and start empty.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace ActDataModels.Models;

public class EnrollmentNumberDto
{
    public int Id { get; set; }
    public int GroupId { get; set; }
    public int AtStation { get; set; }
    public int OnTheWay { get; set; }
    public int Rejected { get; set; }
    public DateTime Time { get; set; }

    [NotMapped]
    public virtual List<SkillNumbersDto> AtStationSkillNumbers { get; set; } = new List<SkillNumbersDto>();

    [NotMapped]
    public virtual List<SkillNumbersDto> OnTheWaySkillNumbers { get; set; } = new List<SkillNumbersDto>();

    [NotMapped]
    public virtual List<SkillNumbersDto> RejectedSkillNumbers { get; set; } = new List<SkillNumbersDto>();

    [NotMapped]
    public virtual List<string> AtStationNames { get; set; } = new List<string>();

    /// <summary>
    /// Unlike AtStationNames and RejectedNames, which hold strings, this list holds whole
    /// CrewMember objects.
    /// </summary>
    [NotMapped]
    public virtual List<CrewMember> OnTheWayNames { get; set; } = new List<CrewMember>();

    [NotMapped]
    public virtual List<string> RejectedNames { get; set; } = new List<string>();
}

public class EnrollmentNumber : EnrollmentNumberDto 
{
}
