/*
 * Sends enrollments to the API's Enrollment resource and reads them back: InsertEnrollment posts a
 * new one, UpdateEnrollment puts changes by id, and GetMyEnrollments lists them. Insert and update
 * build their request bodies the same way and map failures the same way.
 */
using ActDataModels.Models;
using Microsoft.Maui.Controls;
using Newtonsoft.Json;
using System.Net;
using System.Net.Http.Json;

namespace QualaRen.Services.Endpoints
{
    public class EnrollmentEndpoint
    {
        /// <summary>
        /// Posts a new enrollment and returns the server's copy. A 400 is thrown with the first
        /// estimated-arrival-time error text from the response body, or with the response when
        /// it has none.
        /// </summary>
        internal async Task<EnrollmentDto> InsertEnrollment(EnrollmentDto enroll)
        {
            // The JSON body is serialized to text once so its length can be set explicitly.
            // JsonContent alone reports no length, so without this step the request would go out
            // without a Content-Length header.
            var content = JsonContent.Create<EnrollmentDto>(enroll);
            var contentString = await content.ReadAsStringAsync();
            content.Headers.ContentLength = contentString.Length;
            var responseMessage = await APIService.GetHttpClient().PostAsync($"{App.APIBaseAddress}/Enrollment", content);

            if (responseMessage.IsSuccessStatusCode)
            {
                var x = await responseMessage.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<EnrollmentDto>(x);
            }
            else
            {
                if (responseMessage.StatusCode == HttpStatusCode.BadRequest)
                {
                    var x = await responseMessage.Content.ReadAsStringAsync();
                    var y = JsonConvert.DeserializeObject<EnrollmentError>(x);
                    // y is null for an empty body, and any missing level of errors falls to the ??
                    // fallback, which makes the exception text the response's own ToString.
                    throw new HttpRequestException(y?.errors?.enrollmentestimatedarriveTimeerrors?.FirstOrDefault() ?? responseMessage.ToString(), null, responseMessage.StatusCode);
                }
                else
                {
                    throw new HttpRequestException(responseMessage.ToString(), null, responseMessage.StatusCode);
                }
            }
        }
        /// <summary>
        /// Puts the enrollment to Enrollment/{Id}, so enroll.Id must name an existing record. Every
        /// non-success status throws, and a 400 carries the same validation text as in
        /// InsertEnrollment, so the method only ever returns true.
        /// </summary>
        internal async Task<bool> UpdateEnrollment(EnrollmentDto enroll)
        {
            var content = JsonContent.Create<EnrollmentDto>(enroll);
            var contentString = await content.ReadAsStringAsync();
            content.Headers.ContentLength = contentString.Length;
            var responseMessage = await APIService.GetHttpClient().PutAsync($"{App.APIBaseAddress}/Enrollment/{enroll.Id}", content);
            if (responseMessage.IsSuccessStatusCode)
            {
            }
            else
            {
                if (responseMessage.StatusCode == HttpStatusCode.BadRequest)
                {
                    var x = await responseMessage.Content.ReadAsStringAsync();
                    var y = JsonConvert.DeserializeObject<EnrollmentError>(x);
                    throw new HttpRequestException(y?.errors?.enrollmentestimatedarriveTimeerrors?.FirstOrDefault() ?? responseMessage.ToString(), null, responseMessage.StatusCode);
                }
                else
                {
                    throw new HttpRequestException(responseMessage.ToString(), null, responseMessage.StatusCode);
                }
            }
            return responseMessage.IsSuccessStatusCode;
        }
        internal async Task<List<Enrollment>> GetMyEnrollments()
        {
            // Requests the enrollment list with no id in the route.
            var response = await APIService.GetHttpClient().GetAsync($"{App.APIBaseAddress}/Enrollment");
            if (response.IsSuccessStatusCode)
            {
                var data = await response.Content.ReadAsStringAsync();
                // A body of JSON null deserializes to null rather than to an empty list.
                var enrolls = JsonConvert.DeserializeObject<List<Enrollment>>(data);
                return enrolls;
            }
            else if (response.StatusCode == HttpStatusCode.NotFound)
            {
                // A 404 is read as having no enrollments and gives an empty list instead of an
                // exception. Every other failure throws with its status code.
                var emptylist = new List<Enrollment>();
                return emptylist;
            }
            else
            {
                throw new HttpRequestException(response.ToString(), null, response.StatusCode);
            }
        }
    }
}
