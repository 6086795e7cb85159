/*
 * Calls the user routes of the API and keeps the last loaded MyVeryOwnInfo in a field, so other
 * code can read it later without sending another request.
 */
using ActDataModels.Models;
using Newtonsoft.Json;

namespace QualaRen.Services.Endpoints;

/// <summary>
/// Api endpoint for user related 
/// </summary>
public class UserEndpoint
{
    private MyVeryOwnInfo myVeryOwnInfo;

    internal async Task<MyVeryOwnInfo> GetMyVeryOwnInfoAsync()
    {
        HttpResponseMessage response = await APIService.GetHttpClient().GetAsync($"{App.APIBaseAddress}/User/MyInfo/");

        if (response.IsSuccessStatusCode)
        {
            var jsonResult = await response.Content.ReadAsStringAsync();
             myVeryOwnInfo = JsonConvert.DeserializeObject<MyVeryOwnInfo>(jsonResult);
        }
        else
        {
            throw new HttpRequestException(response.ToString(), null, response.StatusCode);
        }

        return myVeryOwnInfo;
    }

    /// <summary>
    /// Returns the cached value without a request; it stays null until GetMyVeryOwnInfoAsync has
    /// succeeded once.
    /// </summary>
    internal MyVeryOwnInfo GetMyVeryOwnInfo()
    {
        return myVeryOwnInfo;
    }

    /// <summary>
    /// Tries to logout from the system
    /// </summary>
    /// <exception cref="System.Net.Http.HttpRequestException"></exception>
    internal async Task LogoutAsync()
    {
        // The logout post has no body. Only the status code is checked, and any failure throws.
        HttpResponseMessage response = await APIService.GetHttpClient().PostAsync($"{App.APIBaseAddress}/User/logout", null);

        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(response.ToString(), null, response.StatusCode);
        }
    }
}
