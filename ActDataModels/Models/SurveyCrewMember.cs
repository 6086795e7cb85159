/*
 * A join row that links one survey question to one crew member by id, with navigation properties
 * to both ends.
 */
using ActDataModels.Models;

namespace ActDataModels.Models
{
    public class SurveyCrewMember
    {
        public int Id { get; set; }
        public int SurveyQuestionId { get; set; }
        public int CrewMemberId { get; set; }

        public virtual CrewMember CrewMember { get; set; }
        public virtual SurveyQuestion SurveyQuestion { get; set; }
    }
}
