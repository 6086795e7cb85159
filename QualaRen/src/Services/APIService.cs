/*
 * Holds one instance of each API endpoint class and a shared HttpClient for calls to the backend.
 * The constructor replaces the static client with one built on the platform handler from
 * HttpsClientHandlerService. GetHttpClient creates a plain client if none exists yet, and on every
 * call copies the current MSAL access token into the client's bearer Authorization header. Ping
 * uses that client to probe the /Ping/ route and stores the outcome in the observable IsConnected
 * property.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using QualaRen.Services.Endpoints;
using System.Net.Http.Headers;

namespace QualaRen.Services
{
    public partial class APIService : ObservableObject
    {
        /// <summary>
        /// Api endpoint instances
        /// </summary>
        public ConfigEndpoint ConfigEndpoint { get; } = new();
        public CrewMemberEndpoint CrewMemberEndpoint { get; } = new();
        public EnrollmentEndpoint EnrollmentEndpoint { get; } = new();
        public EntityEndpoint EntityEndpoint { get; } = new();
        public GroupEndpoint GroupEndpoint { get; } = new();
        public LoggerEndpoint LoggerEndpoint { get; } = new();
        public MissionEndpoint MissionEndpoint { get; } = new();
        public NotificationRegisterEndpoint NotificationRegisterEndpoint { get; } = new();
        public RolesEndpoint RolesEndpoint { get; } = new();
        public RoutingEndpoint RoutingEndpoint { get; } = new();
        public SurveyEndpoint SurveyEndpoint { get; } = new();
        public UserEndpoint UserEndpoint { get; } = new();
        public UserProfileEndpoint UserProfileEndpoint { get; } = new();
        public UnavailableScheduleEndpoint UserUnavailableScheduleEndpoint { get; } = new();
        /// <summary>
        /// This field is static, so every APIService instance shares it, and each constructor call
        /// overwrites it with a new client.
        /// </summary>
        private static HttpClient httpClient;
        private readonly HttpsClientHandlerService httpHandler;

        public APIService()
        {
            this.httpHandler = new HttpsClientHandlerService();
            // The handler service is created first because the client is built on the message
            // handler it returns for the current platform.
            httpClient = new HttpClient(httpHandler.GetPlatformMessageHandler());
        }

        public static HttpClient GetHttpClient()
        {
            if (httpClient == null)
            {
                httpClient = new HttpClient();
            }

            // When no token is available the header is left unchanged, so a token set by an
            // earlier call stays on the shared client.
            if (MAUI.MSALClient.PublicClientSingleton.Instance.MSALClientHelper.AuthResult != null &&
                MAUI.MSALClient.PublicClientSingleton.Instance.MSALClientHelper.AuthResult.AccessToken != null)
            {
                string accessToken = MAUI.MSALClient.PublicClientSingleton.Instance.MSALClientHelper.AuthResult.AccessToken;

                httpClient.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", accessToken);
            }

            return httpClient;
        }

        public static string GetAccessToken()
        {
            // Returns an empty string when no token is present or when reading it throws.
            string token = string.Empty;
            try
            {
                if (MAUI.MSALClient.PublicClientSingleton.Instance.MSALClientHelper.AuthResult != null &&
                    MAUI.MSALClient.PublicClientSingleton.Instance.MSALClientHelper.AuthResult.AccessToken != null)
                {
                    token = MAUI.MSALClient.PublicClientSingleton.Instance.MSALClientHelper.AuthResult.AccessToken;
                }
            }
            catch (Exception ex)
            {

            }

            return token;
        }

        /// <summary>
        /// Private property for api connection status
        /// </summary>
        [ObservableProperty]
        public bool isConnected;

        /// <summary>
        /// Any non-success status code or thrown exception, such as a network failure, counts as
        /// disconnected. The return value is the updated IsConnected.
        /// </summary>
        public async Task<bool> Ping()
        {
            try
            {
                var result = await GetHttpClient().GetAsync(App.APIBaseAddress + "/Ping/");
                if (result.IsSuccessStatusCode == false)
                {
                    IsConnected = false;
                }
                else
                {
                    IsConnected = true;
                }
            }
            catch (Exception ex)
            {
                IsConnected = false;
            }

            return IsConnected;
        }
    }
}
