/*
 * Keeps a client-side copy of the user's unavailable schedules in UserSchedules and keeps it in
 * step with the API. The load replaces the whole list, while update and delete change single
 * entries only after the server confirms, so the list is complete only after a successful load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http.Json;
using System.Threading.Tasks;
using ActDataModels.Models;
using Microsoft.Maui.Controls.PlatformConfiguration;
using Newtonsoft.Json;

namespace QualaRen.Services.Endpoints;

public class UnavailableScheduleEndpoint
{
    /// <summary>
    /// Starts empty, so callers can read it before any request has been made.
    /// </summary>
    public List<UnavailableScheduleCrewMemberDto> UserSchedules
    {
       get;
       set;
    } = new List<UnavailableScheduleCrewMemberDto>();

    internal async Task<UnavailableScheduleCrewMemberDto> UpdateUnavailableScheduleAsync(UnavailableScheduleCrewMemberDto userSchedule)
    {
        JsonContent content = JsonContent.Create(userSchedule);
        string tmp = await content.ReadAsStringAsync();
        content.Headers.ContentLength = tmp.Length;

        HttpResponseMessage response = await APIService.GetHttpClient().PutAsync($"{App.APIBaseAddress}/UnavailableSchedule/", content);

        if (response.IsSuccessStatusCode)
        {
            var jsonResult = await response.Content.ReadAsStringAsync();
            UnavailableScheduleCrewMemberDto result = JsonConvert.DeserializeObject<UnavailableScheduleCrewMemberDto>(jsonResult);

            // The cached entry is matched by the Id that was sent and replaced in place by the
            // server's version; with no match, the result is appended. With cached ids 4 and 7,
            // updating 7 overwrites index 1, while updating 9 adds a third entry.
            UnavailableScheduleCrewMemberDto schedule = UserSchedules.Where(uus => uus.Id == userSchedule.Id).FirstOrDefault();

            if(schedule != null)
            {
                UserSchedules[UserSchedules.IndexOf(schedule)] = result;
            }
            else
            {
                UserSchedules.Add(result);
            }
            

            return result;
        }
        else
        {
            throw new HttpRequestException(response.ToString(), null, response.StatusCode);
        }
    }

    internal async Task<List<UnavailableScheduleCrewMemberDto>> GetUnavailableScheduleAsync()
    {
        HttpResponseMessage response = await APIService.GetHttpClient().GetAsync($"{App.APIBaseAddress}/UnavailableSchedule/");

        if (response.IsSuccessStatusCode)
        {
            var jsonResult = await response.Content.ReadAsStringAsync();
            UserSchedules = JsonConvert.DeserializeObject<List<UnavailableScheduleCrewMemberDto>>(jsonResult); 
                    }
        else
        {
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                // A 404 is treated as having no schedules: the cache is reset to an empty list,
                // and that list is returned.
                return UserSchedules = new List<UnavailableScheduleCrewMemberDto>();
            }
            throw new System.Net.Http.HttpRequestException(response.ToString(), null, response.StatusCode);
        }
        return UserSchedules;
   }

    internal async Task DeleteUnavailableScheduleAsync(int userScheduleId)
    {
        HttpResponseMessage response = await APIService.GetHttpClient().DeleteAsync($"{App.APIBaseAddress}/UnavailableSchedule/{userScheduleId}");

        if (response.IsSuccessStatusCode)
        {
            // First requires the id to be in the cache; if it is not, an InvalidOperationException
            // is thrown even though the server delete has already succeeded.
            UserSchedules.Remove(UserSchedules.Where(uus => uus.Id == userScheduleId).First());
        }
        else
        {
            throw new System.Net.Http.HttpRequestException(response.ToString(), null, response.StatusCode);
        }
    }
}
