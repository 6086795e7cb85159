/*
 * Fetches one crew member by id from the API. On success the JSON body is deserialized; any other
 * status throws HttpRequestException carrying the status code. Each call makes a fresh request,
 * with nothing cached.
 */
using ActDataModels.Models;
using Newtonsoft.Json;
using System.Net.Http.Json;

namespace QualaRen.Services.Endpoints
{
    public class CrewMemberEndpoint
    {
        internal async Task<CrewMember> GetCrewMemberAsync(int id)
        {
            var response = await APIService.GetHttpClient().GetAsync($"{App.APIBaseAddress}/CrewMember/{id}");
            if (response.IsSuccessStatusCode)
            {
                var data = await response.Content.ReadAsStringAsync();
                var cm = JsonConvert.DeserializeObject<CrewMember>(data);
                return cm;
            }
            else
            {
                throw new HttpRequestException(response.ToString(), null, response.StatusCode);
            }
        }

    }
}
