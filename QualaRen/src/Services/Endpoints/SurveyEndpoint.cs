/*
 * Wraps the survey routes of the REST API. Each method builds a URL from App.APIBaseAddress, sends
 * one request through the client from APIService.GetHttpClient, and deserializes the JSON reply
 * with Newtonsoft. Answers are sent as JSON bodies whose Content-Length header is set by hand from
 * the serialized text. The methods handle a 404 differently: some turn it into an empty list or
 * null, while GetSurveyQuestionByID throws on it like any other failure. The class keeps no state
 * of its own and reads the current user from App.user.
 */
using ActDataModels.Models;
using Newtonsoft.Json;
using System.Net;
using System.Net.Http.Json;

namespace QualaRen.Services.Endpoints
{
    /// <summary>
    /// Api endpoint for surveys
    /// </summary>
    public class SurveyEndpoint
    {
        /// <summary>
        /// Any non-success status, 404 included, becomes an HttpRequestException carrying the
        /// status code; the result is null only if the body itself deserializes to null.
        /// </summary>
        internal async Task<SurveyQuestionDto?> GetSurveyQuestionByID(int surveyId)
        {
            SurveyQuestionDto? question = null;
            HttpResponseMessage response = await APIService.GetHttpClient().GetAsync($"{App.APIBaseAddress}/Survey/Questions/{surveyId}");

            if (response.IsSuccessStatusCode)
            {
                var jsonResult = await response.Content.ReadAsStringAsync();
                question = JsonConvert.DeserializeObject<SurveyQuestionDto>(jsonResult);
            }
            else
            {
                throw new HttpRequestException(response.ToString(), null, response.StatusCode);
            }
            return question;
        }

        /// <summary>
        /// Gets all surveys needed to be taken by current logged in user
        /// </summary>
        /// <returns>List of all needed surveys</returns>
        /// <exception cref="HttpRequestException"></exception>
        internal async Task<List<SurveyQuestionDto>> GetMySurveyQuestions()
        {
            // Questions are gathered across the user's organizations with one request per
            // organization ID, sent one after another, so an empty OrganizationIDs gives an empty
            // list and no request.
            var mySurveyQuestions = new List<SurveyQuestionDto>();

            foreach (var org in App.user.OrganizationIDs)
            {
                HttpResponseMessage response = await APIService.GetHttpClient().GetAsync($"{App.APIBaseAddress}/Survey/Questions/All/{org}");

                if (response.IsSuccessStatusCode)
                {
                    var jsonResult = await response.Content.ReadAsStringAsync();
                    List<SurveyQuestionDto> questions = JsonConvert.DeserializeObject<List<SurveyQuestionDto>>(jsonResult);
                    foreach (var question in questions)
                    {
                        // A question shared by several organizations is kept once, by Id, and the
                        // first copy wins: if org A returns ids 1 and 2 and org B returns 2 and 3,
                        // the result is 1, 2, 3, with question 2 as org A sent it. Find scans the
                        // whole list, so the cost grows with the square of the question count.
                        if (mySurveyQuestions.Find(q => q.Id == question.Id) == null)
                        {
                            mySurveyQuestions.Add(question);
                        }
                    }
                }
                else if(response.StatusCode != HttpStatusCode.NotFound) //if questions where not found, good
                {
                    // Any other failure ends the loop, and questions already gathered from earlier
                    // organizations are dropped along with the exception.
                    throw new HttpRequestException(response.ToString(), null, response.StatusCode);
                }
            }

            return mySurveyQuestions;
        }

        /// <summary>
        /// inserts new answer in DB
        /// </summary>
        /// <param name="answer">answer to insert</param>
        /// <returns>inserted answer</returns>
        /// <exception cref="HttpRequestException"></exception>
        internal async Task<SurveyAnswerDto?> InsertAnswer(SurveyAnswerDto answer)
        {
            JsonContent content = JsonContent.Create(answer);
            // The body is serialized to a string once so that the Content-Length header can be set
            // from that string's length before posting.
            string tmp = await content.ReadAsStringAsync();
            content.Headers.ContentLength = tmp.Length;

            HttpResponseMessage response = await APIService.GetHttpClient().PostAsync($"{App.APIBaseAddress}/Survey/Answer", content);

            if (response.IsSuccessStatusCode)
            {
                var jsonResult = await response.Content.ReadAsStringAsync();

                return JsonConvert.DeserializeObject<SurveyAnswerDto>(jsonResult);
            }
            // Reached only on a non-success status; on success the deserialized response body is
            // returned instead.
            throw new HttpRequestException(response.ToString(), null, response.StatusCode);
        }

        /// <summary>
        /// updates given answer
        /// </summary>
        /// <param name="answer">answer to update</param>
        /// <returns>true if operation passed</returns>
        /// <exception cref="HttpRequestException"></exception>
        internal async Task<bool> UpdateAnswer(SurveyAnswerDto answer)
        {
            JsonContent content = JsonContent.Create(answer);
            string tmp = await content.ReadAsStringAsync();
            content.Headers.ContentLength = tmp.Length;

            // Unlike InsertAnswer, a failure is reported by returning false rather than throwing,
            // and the response body is not read.
            HttpResponseMessage response = await APIService.GetHttpClient().PutAsync($"{App.APIBaseAddress}/Survey/Answer/{answer.Id}", content);

            return response.IsSuccessStatusCode;
        }

        /// <summary>
        /// Gets all answers for given question(when it is for current user)
        /// </summary>
        /// <param name="questionId">question to get answers</param>
        /// <returns>list of answers</returns>
        /// <exception cref="HttpRequestException"></exception>
        internal async Task<List<SurveyAnswer>?> GetMySurveyAnswer(int questionId)
        {
            // Answers are fetched only for a logged-in crew member. Any other user, or no user,
            // gets null, which callers can tell apart from the empty list returned for a 404.
            if(App.user == null || App.user.UserObject == null || App.user.UserObject is not CrewMember)
            {
                return null;
            }

            HttpResponseMessage response = await APIService.GetHttpClient().GetAsync($"{App.APIBaseAddress}/Survey/Answer/{questionId}");

            if (response.IsSuccessStatusCode)
            {
                var jsonResult = await response.Content.ReadAsStringAsync();
                var resultDto = JsonConvert.DeserializeObject<List<SurveyAnswerDto>>(jsonResult);
                List<SurveyAnswer> result = new List<SurveyAnswer>();

                foreach(var answerDto in resultDto)
                {
                    // Each DTO is copied field by field into a SurveyAnswer model, and only these
                    // five properties are carried over.
                    SurveyAnswer answer = new SurveyAnswer
                    {
                        Answer = answerDto.Answer,
                        AnswererCrewMemberId = answerDto.AnswererCrewMemberId,
                        AnswerSendedUtc = answerDto.AnswerSendedUtc,
                        Id = answerDto.Id,
                        QuestionId = answerDto.QuestionId
                    };
                    result.Add(answer);
                }

                return result;
            }
            else if (response.StatusCode == HttpStatusCode.NotFound)
            {
                // A 404 means there are no answers yet, so it is mapped to an empty list instead
                // of an error.
                return new List<SurveyAnswer>();
            }
            throw new HttpRequestException(response.ToString(), null, response.StatusCode);
        }

        /// <summary>
        /// Gets numbers of everyone answers
        /// </summary>
        /// <param name="questionId">question id for answers</param>
        /// <returns>numbers of answers</returns>
        internal async Task<List<SurveyAnswerNumbersDto>?> GetSurveyAnswerNumbers(int questionId)
        {
            HttpResponseMessage response = await APIService.GetHttpClient().GetAsync($"{App.APIBaseAddress}/Survey/AnswerNumbers/{questionId}");

            if (response.IsSuccessStatusCode)
            {
                var jsonResult = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<List<SurveyAnswerNumbersDto>>(jsonResult);
            }
            else if(response.StatusCode == HttpStatusCode.NotFound)
            {
                // As with answers, a 404 gives an empty list, so on that path callers can loop
                // over the result without a null check.
                return new List<SurveyAnswerNumbersDto>();
            }
            throw new HttpRequestException(response.ToString(), null, response.StatusCode);
        }

        /// <summary>
        /// Gets attachment from API
        /// </summary>
        /// <param name="attachmentID">id of attachment to get</param>
        /// <returns>SurveyAttachment with file content</returns>
        internal async Task<SurveyAttachment?> GetSurveyAttachment(int attachmentID)
        {
            HttpResponseMessage response = await APIService.GetHttpClient().GetAsync($"{App.APIBaseAddress}/Survey/Attachment/{attachmentID}");

            if (response.IsSuccessStatusCode)
            { 
                string jsonFile = await response.Content.ReadAsStringAsync();
                SurveyAttachment? file = JsonConvert.DeserializeObject<SurveyAttachment>(jsonFile);
                return file;
            }
            else if (response.StatusCode == HttpStatusCode.NotFound)
            {
                // Here a missing attachment gives null rather than an empty object; every other
                // failure status throws.
                return null;
            }
            throw new HttpRequestException(response.ToString(), null, response.StatusCode);
        }
    }
}
