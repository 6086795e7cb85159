/*
 * Reads stations from the API's Group routes: a single station from Group/{id} or
 * Group/LargeApp/{id}, or a list from Group/LargeAllApp/. Each method sends a GET, deserializes
 * the JSON body with Newtonsoft into Station objects on success, and throws HttpRequestException
 * carrying the status code otherwise, so a failed request never yields null.
 */
using QualaRen.Models;
using Newtonsoft.Json;

namespace QualaRen.Services.Endpoints
{
    public class GroupEndpoint
    {
        internal async Task<Station> GetStationAsync(int id)
        {
            // Starts as null and is set only on success. Null is returned only when the body
            // itself is JSON null.
            Station station = null;
            var response = await APIService.GetHttpClient().GetAsync($"{App.APIBaseAddress}/Group/{id}");
            if (response.IsSuccessStatusCode)
            {
                var data = await response.Content.ReadAsStringAsync();
                station= JsonConvert.DeserializeObject<Station>(data);
            }
            else
            {
                throw new HttpRequestException(response.ToString(), null, response.StatusCode);
            }
            return station;
        }
        internal async Task<Station> GetStationLargeAppAsync(int id)
        {
            Station station = null;
            var response = await APIService.GetHttpClient().GetAsync($"{App.APIBaseAddress}/Group/LargeApp/{id}");
            if (response.IsSuccessStatusCode)
            {
                var data = await response.Content.ReadAsStringAsync();
                station = JsonConvert.DeserializeObject<Station>(data);
            }
            else
            {
                throw new HttpRequestException(response.ToString(), null, response.StatusCode);
            }
            return station;
        }
        internal async Task<List<Station>> GetStationLargeAllAppAsync()
        {
            // As above, a JSON null body returns null, not an empty list.
            List<Station> stations = null;
            var response = await APIService.GetHttpClient().GetAsync($"{App.APIBaseAddress}/Group/LargeAllApp/");
            if (response.IsSuccessStatusCode)
            {
                var data = await response.Content.ReadAsStringAsync();
                stations = JsonConvert.DeserializeObject<List<Station>>(data);
            }
            else
            {
                throw new HttpRequestException(response.ToString(), null, response.StatusCode);
            }
            return stations;
        }
    }
}
