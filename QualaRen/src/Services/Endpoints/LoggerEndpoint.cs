/*
 * Sends log entries to the server's Logger API, with one method for each route. Each method wraps
 * the caller's text in a NameVersionContent holding the assembly name, the current UTC time, the
 * signed-in username or "Not signed", and a version string, then posts it through the client from
 * APIService.GetHttpClient. The debug and info-string methods send JSON (Base64-encoded for the
 * Base64 route) as a plain-text body with their own User-Agent and Accept headers. PostLogInfo and
 * PostLogFatal send application/json with an explicit Content-Length. Every method throws
 * HttpRequestException on a non-success status, so a returned value is always true.
 */
using ActDataModels.Models;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text;
using System.Reflection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using System.Net.Http.Json;

namespace QualaRen.Services.Endpoints
{
    public class LoggerEndpoint
    {
        internal async Task<bool> PostLogDebugBase64String(string content)
        {

            string userid = "Not signed";
            if(App.user != null)  userid = App.user.Username;  /* it may user is null while async call made now !  but we can not await */


            // Version joins the app version and the platform with a space, e.g. "1.2.0 Android",
            // while the info methods send the app version alone.
            var nameVersionContent = new NameVersionContent
            {
                Name = Assembly.GetExecutingAssembly().GetName().Name,
                DateTimeUtc = DateTime.UtcNow,
                Userid = userid,
                Version = AppInfo.Version.ToString() + " " + DeviceInfo.Platform.ToString() /* appversion & platformtype */,
                Content = content,
            };

            // The JSON becomes UTF-8 bytes and then Base64 text, so every 3 bytes turn into 4
            // characters: a 300-byte entry is posted as 400 ASCII characters, whatever characters
            // the content holds.
            string json = JsonSerializer.Serialize(nameVersionContent);
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            string base64 = Convert.ToBase64String(bytes);


            // Headers added to this request message apply only to this call, not to the client
            // returned by GetHttpClient.
            HttpRequestMessage httpRequestMessageClone = new(HttpMethod.Post, App.APIBaseAddress + "/Logger/LogDebugBase64String/")
            {
                Content = new StringContent(base64)  /* Base64Encoded*/
            };

            // The User-Agent becomes "<assembly name>/<app version>". ProductInfoHeaderValue
            // throws FormatException if either part is not a valid header token, for example if it
            // contains a space.
            ProductInfoHeaderValue userAgentProductHeader = new(nameVersionContent.Name, AppInfo.Version.ToString());
            httpRequestMessageClone.Headers.UserAgent.Add(userAgentProductHeader);

            // Despite the variable name, this sets the Accept header to text/plain. The body's own
            // content type comes from StringContent, which defaults to text/plain with UTF-8.
            MediaTypeWithQualityHeaderValue contentTypeHeader = new("text/plain");
            httpRequestMessageClone.Headers.Accept.Add(contentTypeHeader);

            using (HttpResponseMessage response = await APIService.GetHttpClient().SendAsync(httpRequestMessageClone))
            {
                // A failure surfaces as HttpRequestException carrying the status code and the
                // response's ToString text, so callers must catch it. The using block disposes the
                // response either way.
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException(response.ToString(), null, response.StatusCode);
                return response.IsSuccessStatusCode;
            }

        }

        /// <summary>
        /// Same flow as PostLogDebugBase64String, but the JSON itself is posted unencoded to the
        /// LogDebugString route.
        /// </summary>
        internal async Task<bool> PostLogDebugString(string content)
        {

            string userid = "Not signed";
            if (App.user != null) userid = App.user.Username;  /* it may user is null while async call made now !  but we can not await */


            var nameVersionContent = new NameVersionContent
            {
                Name = Assembly.GetExecutingAssembly().GetName().Name,
                DateTimeUtc = DateTime.UtcNow,
                Userid = userid,
                Version = AppInfo.Version.ToString() + " " + DeviceInfo.Platform.ToString() /* appversion & platformtype */,
                Content = content,
            };

            string json = JsonSerializer.Serialize(nameVersionContent);

            HttpRequestMessage httpRequestMessageClone = new(HttpMethod.Post, App.APIBaseAddress + "/Logger/LogDebugString/")
            {
                Content = new StringContent(json)
            };

            ProductInfoHeaderValue userAgentProductHeader = new(nameVersionContent.Name, AppInfo.Version.ToString());
            httpRequestMessageClone.Headers.UserAgent.Add(userAgentProductHeader);

            MediaTypeWithQualityHeaderValue contentTypeHeader = new("text/plain");
            httpRequestMessageClone.Headers.Accept.Add(contentTypeHeader);

            using (HttpResponseMessage response = await APIService.GetHttpClient().SendAsync(httpRequestMessageClone))
            {
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException(response.ToString(), null, response.StatusCode);
                return response.IsSuccessStatusCode;
            }
        }

        /// <summary>
        /// Plain-text JSON is posted to LogInfoString, with Version holding only the app version.
        /// </summary>
        internal async Task<bool> PostLogInfoString(string content)
        {

            string userid = "Not signed";
            if (App.user != null) userid = App.user.Username;   /* it may not be loged in while async call made now. so user is not there !  but we can not await */

            var nameVersionContent = new NameVersionContent
            {
                Name = Assembly.GetExecutingAssembly().GetName().Name,
                DateTimeUtc = DateTime.UtcNow,
                Userid = userid,
                Version = AppInfo.Version.ToString(),
                Content = content,
            };

             string json = JsonSerializer.Serialize(nameVersionContent);

            HttpRequestMessage httpRequestMessageClone = new(HttpMethod.Post, App.APIBaseAddress + "/Logger/LogInfoString/")
            {
                Content = new StringContent(json)
            };

            ProductInfoHeaderValue userAgentProductHeader = new(nameVersionContent.Name, AppInfo.Version.ToString());
            httpRequestMessageClone.Headers.UserAgent.Add(userAgentProductHeader);

            MediaTypeWithQualityHeaderValue contentTypeHeader = new("text/plain");
            httpRequestMessageClone.Headers.Accept.Add(contentTypeHeader);

            using (HttpResponseMessage response = await APIService.GetHttpClient().SendAsync(httpRequestMessageClone))
            {
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException(response.ToString(), null, response.StatusCode);
                return response.IsSuccessStatusCode;
            }


        }

        /// <summary>
        /// Posts the entry as application/json through JsonContent to the LogInfo route instead of
        /// as a text body.
        /// </summary>
        internal async Task<bool> PostLogInfo(string content)
        {
            string userid = "Not signed";
            if (App.user != null) userid = App.user.Username;
            /* it may not be loged in while async call made now. so user is not there !  but we can not await */

            var nameVersionContent = new NameVersionContent
            {
                Name = Assembly.GetExecutingAssembly().GetName().Name,
                DateTimeUtc = DateTime.UtcNow,
                Userid = userid,
                Version = AppInfo.Version.ToString(),
                Content = content,
            };


            using var jsonContent = JsonContent.Create(nameVersionContent);
            // Reading the content as a string serializes it up front, so its character count can
            // be set as the Content-Length header.
            jsonContent.Headers!.ContentLength = (await jsonContent.ReadAsStringAsync()).Length;
            using (HttpClient httpClient = APIService.GetHttpClient())
            using (HttpResponseMessage response = await httpClient.PostAsync(App.APIBaseAddress + "/Logger/LogInfo/", jsonContent))
            {
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException(response.ToString(), null, response.StatusCode);
                return response.IsSuccessStatusCode;
            }
        }

        /// <summary>
        /// Version comes from the assembly metadata rather than AppInfo.Version. The body goes to
        /// LogFatal with the same length handling as PostLogInfo.
        /// </summary>
        internal async Task<bool> PostLogFatal(string content)
        {
            string userid = "Not signed";
            if (App.user != null) userid = App.user.Username;
            /* it may not be loged in while async call made now. so user is not there !  but we can not await */

            var nameVersionContent = new NameVersionContent
            {
                Name = Assembly.GetExecutingAssembly().GetName().Name,
                DateTimeUtc = DateTime.UtcNow,
                Userid = userid,
                Version = Assembly.GetExecutingAssembly()?.GetName().Version.ToString(),
                Content = content,
            };

            using var jsonContent = JsonContent.Create(nameVersionContent);
            jsonContent.Headers!.ContentLength = (await jsonContent.ReadAsStringAsync()).Length;
            using (HttpResponseMessage response = await APIService.GetHttpClient().PostAsync(App.APIBaseAddress + "/Logger/LogFatal/", jsonContent))
            {
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException(response.ToString(), null, response.StatusCode);
                return response.IsSuccessStatusCode;
            }
        }
    }
}
