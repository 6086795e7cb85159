/*
 * Holds the app's configuration as name/value string pairs, seeded with built-in defaults and
 * replaceable by the list the API returns for an organization. Lookups go through
 * GetConfigValueByName against whichever list is current.
 */
using ActDataModels.Models;
using Newtonsoft.Json;
using QualaRen.Helpers;
using System.Linq;

namespace QualaRen.Services.Endpoints
{
    public class ConfigEndpoint
    {
        public List<ConfigDto> configs = new List<ConfigDto>();
        public ConfigEndpoint()
        {
            configs.Add(new ConfigDto() { Name = "MauiAppPollIntervalInSeconds", Value = "60" });
            configs.Add(new ConfigDto() { Name = "AzureMapSubscriptionKey", Value = "YOUR_AZURE_MAPS_SUBSCRIPTION_KEY" });
            configs.Add(new ConfigDto() { Name = "MauiAppUnitLocationSendingIntervalInSeconds", Value = "10" });
            configs.Add(new ConfigDto() { Name = "MauiAppShowErrorMessages", Value = "false" });
        }
        /// <summary>
        /// Returns the value of the first entry whose name matches exactly, case included, or
        /// defaultValue when none does. Values stay strings, so "MauiAppPollIntervalInSeconds"
        /// yields "60" for the caller to parse.
        /// </summary>
        public string GetConfigValueByName(string configName, string defaultValue = null)
        {
            var conf = configs.Where(c => c.Name == configName).FirstOrDefault();
            if (conf != null)
            {
                return conf.Value;
            }
            return defaultValue;
        }
        internal async Task<List<ConfigDto>> GetConfigByOrganizationID(int organizationid)
        {
            // An id of 0 or less skips the request and returns the current list. A successful
            // response replaces the whole list, defaults included.
            if (organizationid > 0)
            {
                var response = await APIService.GetHttpClient().GetAsync($"{App.APIBaseAddress}/Config/{organizationid}");
                if (response.IsSuccessStatusCode)
                {
                    var data = await response.Content.ReadAsStringAsync();
                    configs = JsonConvert.DeserializeObject<List<ConfigDto>>(data);
                }
                else
                {
                    throw new HttpRequestException(response.ToString(), null, response.StatusCode);
                }
            }
            return configs;
        }
    }
}
