using ActDataModels.Models;
using QualaRen.Models;
using System.Net;
using System.Net.Http.Json;

namespace QualaRen.Services.Endpoints
{

    /// <summary>
    /// Registers and unregisters this device for push alerts and updates its alert sounds.
    /// </summary>
    public class NotificationRegisterEndpoint
    {
        /// <summary>
        /// Registers the FCM token regId with a role-specific payload; returns the status code, or
        /// BadRequest after logging when an exception occurs.
        /// </summary>
        public async Task<HttpStatusCode> UpdateRegistrationAsync(string regId)
        {
            HttpStatusCode returncode = HttpStatusCode.BadRequest;
            try
            {
                string id = Preferences.Get("my_deviceId", string.Empty);
                // A stable installation id is created once and kept in preferences so later
                // registrations and unregistrations refer to the same installation.
                if (string.IsNullOrEmpty(id))
                {
                    //set msdeviceID IF its empty. prefer use msdeviceID to registration key because Androidkey is sometimes this way wrong
                    id = Guid.NewGuid().ToString();
                    Preferences.Set("my_deviceId", id);
                }
                // The DTO holds this array itself, so the unit branch's name tag is sent.
                var notificationTags = new string[] { "test" };

                var deviceRegistration = new DeviceRegistrationDto
                {
                    InstallationId = id,    //msdevice id changes to same every time.
                    Handle = regId, //this is DeviceToken what is received from FCM/Notification Hubs
                    Platform = "fcm",  //set fcm also to ios and windows, andorid uses same api end point now
                    DeviceInfo = AppInfo.Version.ToString(),
                    Tags = notificationTags,
                };

                // Unit users need a default unit; without it the method returns NotFound and
                // nothing is sent.
                if (App.user is not null && App.user.Role.Name == UserInfo.unitRole.Key)
                {
                    notificationTags[0] = App.user.Name;    //username ' s message
                    deviceRegistration.Role = UserInfo.unitRole.Value;
                    deviceRegistration.UnitID = Preferences.Get("DefaultUnitID", -1);
                    if (deviceRegistration.UnitID == -1)
                        return HttpStatusCode.NotFound; //"Choose default department first, if you want to use notification service";
                }
                else if (App.user is not null && App.user.Role.Name == UserInfo.staffRole.Key)
                {
                    deviceRegistration.Role = UserInfo.staffRole.Value;
                    // username's message
                }
                else    //crew, admin and other role
                {
                    deviceRegistration.Role = UserInfo.crewRole.Value;

                }

                deviceRegistration.ClientOS = "ANDROID"; //This is only for clients cause its needed to separate new and old version of messages
                /* for backward compatibility  ve w82 : for  under ve87 to give proper comments  */



                var putUri = App.APIBaseAddress + "/NotificationRegisteration";
                using var jsonContent = JsonContent.Create(deviceRegistration);
                string jc = await jsonContent.ReadAsStringAsync();
                // Content-Length from string length matches the body only for ASCII JSON.
                jsonContent.Headers.ContentLength = jc.Length;
                using HttpResponseMessage response = await APIService.GetHttpClient().PostAsync(putUri, jsonContent);
                if (response.IsSuccessStatusCode)
                    return response.StatusCode;

                returncode = response.StatusCode;
                // Non-success is rethrown into the catch so the failure is shown and logged, then
                // its status code is returned.
                throw new HttpRequestException(response.ToString(), null, response.StatusCode);

            }
            catch (Exception e)
            {
                await App.LogException(e, Resources.Languages.Strings.Problem, "Sovellusilmoitusten tilaaminen ei onnistunut", "OK");
            }
            return returncode;
        }

        /// <summary>
        /// Unregisters this installation; NotFound and Gone mean it was already removed and return
        /// that code without logging an error.
        /// </summary>
        public async Task<HttpStatusCode> UnregisterAsync(string regId)
        {
            HttpStatusCode returncode = HttpStatusCode.BadRequest;
            try
            {
                // Get device id
                string id = Preferences.Get("my_deviceId", string.Empty);
                if (string.IsNullOrWhiteSpace(id))
                {
                    id = Guid.NewGuid().ToString();
                    Preferences.Set("my_deviceId", id);
                }

                var notificationTags = new [] { "test" };

                DeviceRegistrationDto deviceRegistration = new()
                {
                    InstallationId = id,    //msdevice id changes to same every time.
                    Handle = regId, //this is DeviceToken what is received from FCM/Notification Hubs
                    Platform = "fcm",  //set fcm also to ios and windows, andorid uses same api end point now
                    Tags = notificationTags.ToArray(),
                };

                string postUri = App.APIBaseAddress + "/NotificationRegisteration/unregister";

                using var jsonContent = JsonContent.Create(deviceRegistration);
                string jc = await jsonContent.ReadAsStringAsync();
                jsonContent.Headers.ContentLength = jc.Length;
                using HttpResponseMessage response = await APIService.GetHttpClient().PostAsync(postUri, jsonContent);
                if (response.IsSuccessStatusCode)
                    return response.StatusCode;

                else if (response.StatusCode == HttpStatusCode.NotFound || response.StatusCode == HttpStatusCode.Gone)   //if channel is already deleted - not found or gone
                {
                    returncode = response.StatusCode;
                }
                else
                {
                    returncode = response.StatusCode;
                    throw new HttpRequestException(response.ToString(), null, response.StatusCode);
                }
            }
            catch (Exception e)
            {
                await App.LogException(e, Resources.Languages.Strings.Problem, "Sovellusilmoitusten lopettaminen ei onnistunut", "OK");
            }
            return returncode;
        }


        /// <summary>
        /// Sends the chosen mission and survey sounds for this installation; uses the stored token
        /// and id, which are empty if registration never ran.
        /// </summary>
        internal async Task<bool> UpdateNotificationSoundsAsync(string missionsound, string surveysound)
        {
            string deviceToken = Preferences.Get("DeviceToken", string.Empty);
            string id = Preferences.Get("my_deviceId", string.Empty);


            DeviceRegistrationDto deviceRegistration = new()
            { //token invalid if not logined
                InstallationId = id,
                Handle = deviceToken,
                Platform = "fcm",
                DeviceInfo = AppInfo.Version.ToString(),
                NotificationSoundForMissions = missionsound,
                NotificationSoundForSurveys = surveysound
            };

            using var jsonContent = JsonContent.Create(deviceRegistration);
            using (HttpResponseMessage response = await APIService.GetHttpClient().PostAsync(App.APIBaseAddress + "/NotificationRegisteration/UpdateNotificationSounds/", jsonContent))
            {
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException(response.ToString(), null, response.StatusCode);
                return response.IsSuccessStatusCode;
            }


        }
    }
}
