/*
 * Fetches role names from the API as a JSON string array, stores them in _roles and returns them.
 * Unlike the mission calls, any non-success status, including 404, throws HttpRequestException.
 */
namespace QualaRen.Services.Endpoints
{
    public class RolesEndpoint
    {
        private List<string> _roles;

        internal async Task<List<string>> GetUserRoles()
        {
            using (HttpResponseMessage response = await APIService.GetHttpClient().GetAsync(App.APIBaseAddress + "/Roles/GetUserRoles"))
            {
                if (response.IsSuccessStatusCode)
                {
                    string responseBody = await response.Content.ReadAsStringAsync();
                    _roles = Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(responseBody);
                }
                else
                {
                    throw new HttpRequestException(response.ToString(), null, response.StatusCode);
                }
            }
            return _roles;
        }
    }
}
