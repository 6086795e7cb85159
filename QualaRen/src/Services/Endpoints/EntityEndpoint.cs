using ActDataModels.Models;
using Newtonsoft.Json;
using System.Net.Http.Json;

namespace QualaRen.Services.Endpoints
{
    /// <summary>
    /// Fetches and holds the entity used as this app's own unit; MyEntity is the copy sent by
    /// updateEntityLocationAsync.
    /// </summary>
    public class EntityEndpoint
    {
        public ActDataModels.Models.Entity MyEntity { get; set; }

        /// <summary>
        /// An id of 0 or less returns the current MyEntity without a request.
        /// </summary>
        internal async Task<ActDataModels.Models.Entity> GetEntityAsync(int id)
        {
            // This method, ironically, is used to fetch ourselfs. We do not needto access anyone elses entity.
            if (id > 0){
                var response = await APIService.GetHttpClient().GetAsync($"{App.APIBaseAddress}/Entity/{id}");
                if (response.IsSuccessStatusCode)
                {
                    var data = await response.Content.ReadAsStringAsync();
                    var entity = JsonConvert.DeserializeObject<ActDataModels.Models.Entity>(data);
                    // because we can have multiple organizations for the app, it is possible that the default entity was is set to one that the app does not have access to
                    // but it is only possible with this method, because the entity called is separate from the user. All other rest calls would fail with unauthorized
                    if ((entity == null) || (entity != null && App.user.OrganizationIDs.Contains(entity.OrganizationId)))
                    {
                        MyEntity = entity;
                    }
                    else
                    {
                        // if we are not allowed to see the default entity, then uh, just get a default one and move on.
                        Preferences.Set("DefaultUnitID", -1);
                    }
                }
                else
                {
                    throw new HttpRequestException(response.ToString(), null, response.StatusCode);
                }
                return MyEntity;
            }
            else
            {
                return MyEntity;
            }
        }
        internal async Task<List<Entity>> GetEntities()
        {
            var response = await APIService.GetHttpClient().GetAsync($"{App.APIBaseAddress}/Entity/");
            List<Entity> ents = null;
            if (response.IsSuccessStatusCode)
            {
                var data = await response.Content.ReadAsStringAsync();
                ents = JsonConvert.DeserializeObject<List<Entity>>(data);
            }
            else
            {
                throw new HttpRequestException(response.ToString(), null, response.StatusCode);
            }
            return ents;
        }
        /// <summary>
        /// Sends the whole MyEntity to the location endpoint; returns true or throws on failure.
        /// </summary>
        internal async Task<bool> updateEntityLocationAsync()
        {
            var content = JsonContent.Create<ActDataModels.Models.Entity>(MyEntity);
            var response = await APIService.GetHttpClient().PutAsync($"{App.APIBaseAddress}/Entity/Location/", content);
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException(response.ToString(), null, response.StatusCode);
            }
            return response.IsSuccessStatusCode;
        }
    }
}
