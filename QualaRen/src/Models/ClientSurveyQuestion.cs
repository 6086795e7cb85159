/*
 * Extends a survey question with a work call check, a sorting time and a yes/no flag.
 */
using ActDataModels.Models;

namespace QualaRen.Models
{
	public record ClientSurveyQuestion : SurveyQuestion
	{
		public WorkCallAnswerCheck AnswerCheck { get; set; }
		public DateTime SurveyTimeForSorting { get; set; }
		public bool ForceUserToAnswerYesNo { get; set; }
	}
}
