using ActDataModels.Models;
using Newtonsoft.Json;
using System.Net.Http.Json;

namespace QualaRen.Services.Endpoints
{
    /// <summary>
    /// Api endpoint for user profiles
    /// </summary>
    public class UserProfileEndpoint
    {
        /// <summary>
        /// Updates user profile to database
        /// </summary>
        /// <param name="profile">user profile to update</param>
        /// <exception cref="HttpRequestException">Throws when something wrong with endpoint or connection</exception>
        internal async Task UpdateUserProfileAsync(UserProfileDto profile)
        {
            // Sends the whole profile; nothing is returned on success, and any non-success status
            // throws.
            JsonContent content = JsonContent.Create(profile);
            string tmp = await content.ReadAsStringAsync();
            // Content-Length is set from the serialized text length, as in the other endpoints.
            content.Headers.ContentLength = tmp.Length;

            HttpResponseMessage response = await APIService.GetHttpClient().PutAsync($"{App.APIBaseAddress}/UserProfile/", content);

            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException(response.ToString(), null, response.StatusCode);
            }
        }
    }
}
