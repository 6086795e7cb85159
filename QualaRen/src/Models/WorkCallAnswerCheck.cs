/*
 * For a work call question, works out whether any answer has reached its quota and whether the
 * user's own answer is the one that did. CheckWorkCall only ever sets SurveyIsClosed and
 * AllowReopenClosedSurvey to true, so each question needs a fresh instance.
 */
using ActDataModels.Models;
using System.Linq;

namespace QualaRen.Models;

public class WorkCallAnswerCheck
{
	public bool SurveyIsClosed { get; set; }
	internal bool AllowReopenClosedSurvey { get; set; }
	internal string AnswerTextThatClosedTheSurvey { get; set; }
	internal ICollection<QuantityAnswer> SurveyQuantityAnswers { get; set; }
	public bool IsMyWorkCallSelected { get; set; }
	public bool IsMyWorkCallNotSelected => !IsMyWorkCallSelected;
	
	/// <summary>
	/// Only WorkCall questions are checked; other types leave every flag false.
	/// </summary>
	internal void CheckWorkCall(SurveyQuestion surveyQuestion)
	{
		if (surveyQuestion.Type == SurveyType.WorkCall)
		{
			// Only answers with a quota are kept. A null answer list leaves this null, and every
			// flag stays false.
			SurveyQuantityAnswers = surveyQuestion.QuantityAnswers?.Where(x => x.Quantity.HasValue).ToList();
			if (SurveyQuantityAnswers?.Count > 0)
			{
				foreach (var activeAnswer in SurveyQuantityAnswers)
				{
					if (surveyQuestion.MyAnswer != null && surveyQuestion.MyAnswer.Answer == activeAnswer.AnswerText)
						AllowReopenClosedSurvey = true;
					// The survey is closed once the count for an answer reaches its quantity
					if (activeAnswer.Quantity <= surveyQuestion.AnswerNumbers.Where(an => an.Answer == activeAnswer.AnswerText).Select(a => a.Count).FirstOrDefault())
						SurveyIsClosed = true;
				}
				// Check which work call is selected
				var currentSurveyClosedByAnswerData = SurveyQuantityAnswers.FirstOrDefault(sqa => surveyQuestion.AnswerNumbers.Where(san => san.Answer == sqa.AnswerText && san.Count >= sqa.Quantity).FirstOrDefault() != null);
				// For example, a quota of 2 for "Yes" with a count of 2 makes "Yes" the closing
				// text. If several answers qualify, the first one wins.
				if (currentSurveyClosedByAnswerData != null)
				{
					AnswerTextThatClosedTheSurvey = currentSurveyClosedByAnswerData.AnswerText;
				}
				if (AnswerTextThatClosedTheSurvey != null && surveyQuestion.MyAnswer != null)
				{
					// The work call counts as selected only when the user's answer matches the
					// closing text exactly, case included.
					IsMyWorkCallSelected = AnswerTextThatClosedTheSurvey.Equals(surveyQuestion.MyAnswer.Answer);
				}
			}
			
		}
	}
}
