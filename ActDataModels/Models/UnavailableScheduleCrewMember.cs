/*
 * Extends the DTO with a navigation link to the related CrewMember.
 */
using ActDataModels.Models;
using System.ComponentModel.DataAnnotations.Schema;

namespace ActDataModels.Models
{
    public record UnavailableScheduleCrewMember : UnavailableScheduleCrewMemberDto
    {
        public virtual CrewMember CrewMember { get; set; }
    }
}
