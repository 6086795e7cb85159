/*
 * Adds an id, a creation time and nested organization and group id lists to the shared question
 * fields. It also keeps a pipe-separated AnswerOptions string, and its setter rebuilds
 * AnswerOptionItemsList with one SurveyAnswerDto per option.
 */
using ActDataModels.Models;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace ActDataModels.Models
{
    public record SurveyQuestionDto : SurveyQuestionDtoBase
    {
        public int Id { get; set; }
        string _answerOptions;
        public string AnswerOptions
        {
            get
            {
                return _answerOptions;
            }
            // Each assignment replaces the whole option list. Example: "Yes|No" produces two
            // items, with the answers "Yes" and "No".
            set
            {
                if (value != null)
                {
                    _answerOptions = value;
                    AnswerOptionItemsList = new List<SurveyAnswerDto>();
                    var arrayOfoptions = value.Split('|');
                    foreach (var option in arrayOfoptions)
                    {
                        // QuestionId is copied from Id at the moment of assignment. If
                        // AnswerOptions is set before Id, as when it comes first in an object
                        // initializer, the items get QuestionId 0.
                        var answerOption = new SurveyAnswerDto
                        {
                            Answer = option,
                            QuestionId = Id,
                        };
                        AnswerOptionItemsList.Add(answerOption);
                    }
                }
                else
                {
                    // Assigning null clears both the raw string and the parsed list.
                    _answerOptions = null;
                    AnswerOptionItemsList = null;
                }
            }
        }

        /// <summary>
        /// The setter is private, so only the AnswerOptions setter fills this list; it is also not
        /// mapped to the database.
        /// </summary>
        [NotMapped]
        public List<SurveyAnswerDto>? AnswerOptionItemsList { get; private set; } 

        private DateTime _questionCreatedUtc;
        public DateTime QuestionCreatedUtc
        {
            get
            {
                return _questionCreatedUtc.ToKindUtc();
            }
            set
            {
                _questionCreatedUtc = value.ToKindUtc();
            }
        }

        public List<List<int>>? OrganizationIds { get; set; }
        public List<List<int>>? GroupIds { get; set; }

    }
}
