/*
 * Holds a named time window and links it to one UnavailableScheduleCrewMember. The start and the
 * optional end are both passed through ToKindUtc when assigned and again when read.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace ActDataModels.Models
{
    public class Schedule
    {
        public int Id { get; set; }
        public string Name { get; set; }
        private DateTime _startTimeUTC;
        public DateTime StartTimeUTC
        {
            get
            {
                return _startTimeUTC.ToKindUtc();
            }
            set
            {
                _startTimeUTC = value.ToKindUtc();
            }
        }
        /// <summary>
        /// A null end is allowed; UnavailableScheduleCrewMemberDto.IsAvailable treats a null end
        /// after a past start as a window that is still running.
        /// </summary>
        private DateTime? _endTimeUTC;
        public DateTime? EndTimeUTC
        {
            get
            {
                return _endTimeUTC.ToKindUtc();
            }
            set
            {
                _endTimeUTC = value.ToKindUtc();
            }
        }

        public virtual UnavailableScheduleCrewMember UnavailableScheduleCrewMember { get; set; }
    }
}
