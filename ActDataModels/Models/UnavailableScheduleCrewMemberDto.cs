/*
 * Links a crew member to a schedule by id. IsAvailable is derived from that schedule's time window
 * and is not stored.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace ActDataModels.Models
{
    public record UnavailableScheduleCrewMemberDto
    {
        public int Id { get; set; }
        public int CrewMemberID { get; set; }
        public int ScheduleID { get; set; }
        public virtual Schedule Schedule { get; set; }
        [NotMapped]
        public bool IsAvailable
        {
            get
            {
                // Returns true when the window has not started yet or has already ended. A past
                // start with a null end gives false. Schedule must be loaded before this is read.
                if ((this.Schedule.StartTimeUTC > DateTime.UtcNow) || (this.Schedule.StartTimeUTC < DateTime.UtcNow && this.Schedule.EndTimeUTC != null && this.Schedule.EndTimeUTC < DateTime.UtcNow))
                {
                    return true;
                }
                return false;
            }
        }
    }
}
