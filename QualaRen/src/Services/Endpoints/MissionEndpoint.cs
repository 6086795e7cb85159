/*
 * Fetches mission lists from the API and deserializes them with Newtonsoft.Json into an
 * ObservableCollection. Both methods store their result in the public missionList field and return
 * it, so the field holds the result of whichever call finished last. A 404 yields an empty list,
 * and any other failure throws HttpRequestException.
 */
using ActDataModels.Models;
using System.Collections.ObjectModel;
using System.Net;

namespace QualaRen.Services.Endpoints
{

    public class MissionEndpoint
    {

        /// <summary>
        /// Each fetch replaces this reference rather than merging into it, so anything bound to the
        /// old instance does not see the new items.
        /// </summary>
        public ObservableCollection<Mission> missionList = new ObservableCollection<Mission>();


        internal async Task<ObservableCollection<Mission>> GetMissionsAsync()
        {

            using (HttpResponseMessage response = await APIService.GetHttpClient().GetAsync(App.APIBaseAddress + "/Mission/"))
            {
                if (response.IsSuccessStatusCode)
                {
                    string responseBody = await response.Content.ReadAsStringAsync();
                    missionList = Newtonsoft.Json.JsonConvert.DeserializeObject<ObservableCollection<Mission>>(responseBody);
                }
                else if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    missionList = new ObservableCollection<Mission>(); // return empty
                }
                else
                {
                    throw new HttpRequestException(response.ToString(), null, response.StatusCode);
                }
            }
            return missionList;
        }

        internal async Task<ObservableCollection<Mission>> GetUnitMissionsAsync()
        {
            // DefaultUnitID reads as -1 when the preference was never set. In that case the method
            // returns a fresh empty list without sending a request and leaves missionList
            // unchanged.
            int unitID = Preferences.Get("DefaultUnitID", -1);
            if (unitID == -1) return new ObservableCollection<Mission>();

            // The unit id goes into the path, so unit 42 gives "/Mission/42".
            using (HttpResponseMessage response = await APIService.GetHttpClient().GetAsync(App.APIBaseAddress + "/Mission/" + unitID.ToString()))
            {
                if (response.IsSuccessStatusCode)
                {
                    string responseBody = await response.Content.ReadAsStringAsync();
                    missionList = Newtonsoft.Json.JsonConvert.DeserializeObject<ObservableCollection<Mission>>(responseBody);
                }
                else if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    missionList = new ObservableCollection<Mission>(); // return empty
                }
                else
                {
                    throw new HttpRequestException(response.ToString(), null, response.StatusCode);
                }
            }
            return missionList;
        }

    }
}
