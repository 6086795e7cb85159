/*
 * Manages one SignalR connection to the API's /Chat hub and turns its pushed messages into .NET
 * events. ConnectSignalR builds the connection, ties its Closed, Reconnecting and Reconnected
 * events to the main page view model's IsSignalRConnected flag, registers the ReceiveMessage
 * handler and starts it through ConnectWithRetryAsync. RegisterToGroup joins hub groups and runs
 * again after each automatic reconnect. ReceiveMessages decodes incoming messages and raises
 * DataUpdateReceived or DataDeleteReceived. Reconnection works in layers: RandomRetryPolicy paces
 * automatic reconnects, a Closed handler restarts a connection that closed with an error, and an
 * unauthorized reconnect makes the policy build a fresh connection.
 */
using ActDataModels.Models;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using QualaRen.Helpers;
using QualaRen.Models;
using QualaRen.ViewModels;
using Newtonsoft.Json;
using System.Net;
using System.Net.Http;

namespace QualaRen.Services
{
    public class HubService
    {
        /// <summary>
        /// Copy of the HTTP client's bearer parameter, taken when the options are configured. The
        /// connection itself reads its token from APIService.GetAccessToken through
        /// AccessTokenProvider.
        /// </summary>
        private string _accessToken = string.Empty;
        /// <summary>
        /// The current connection, replaced on each ConnectSignalR and cleared by
        /// DisconnectToSignalR. Event handlers compare their captured connection with it to tell
        /// whether they still belong to the current one.
        /// </summary>
        private HubConnection? _connection;
        /// <summary>
        /// Raised with the object decoded from a ReceiveMessage payload, on whatever thread SignalR
        /// runs the handler.
        /// </summary>
        public event Action<object> DataUpdateReceived;

        /// <summary>
        /// Raised on the UI thread through Shell's dispatcher, with the raw message name and text.
        /// </summary>
        public event Action<string, string> DataDeleteReceived;

        private IConnectivity _connectivity;
        /// <summary>
        /// Never assigned in this class, so it holds the default token, which cannot be cancelled.
        /// Starts therefore end only in success or an exception.
        /// </summary>
        private CancellationToken token;
        private CookieContainer cookies;
        private System.Net.Http.HttpClient? client;
        private Uri _signalRUri;
        /// <summary>
        /// Looked up again on every connect. Its IsSignalRConnected flag mirrors the connection
        /// state for the UI.
        /// </summary>
        MainPageViewModel _mainPageViewModel;

        public HubService(IConnectivity connectivity)
        {
            _signalRUri = new Uri(App.APIBaseAddress + "/Chat");
            _connectivity = connectivity;
        }

        /// <summary>
        /// Builds a new connection on every call, after stopping and dropping the one before, and
        /// returns whether the first start worked; exceptions are logged and false is returned.
        /// </summary>
        public async Task<bool> ConnectSignalR()
        {
            bool success = false;
            try
            {
                // Rebuilt on every connect, so the next connection uses a changed
                // App.APIBaseAddress.
                _signalRUri = new Uri(App.APIBaseAddress + "/Chat");
                _mainPageViewModel = ServiceHelper.GetService<MainPageViewModel>();
                if (_connection != null)
                {
                    // The old connection is disposed, which also stops it, before a new one is
                    // built. Its handlers then see a different _connection and do not restart it.
                    await _connection.DisposeAsync();
                }
                // connection is the local copy captured by the Closed handler below, so that
                // handler can tell its own connection apart from a later replacement.
                var connection = _connection = new HubConnectionBuilder()
                    .WithUrl(_signalRUri, options =>
                    {
                        // The AccessTokenProvider gets the correct user before EACH connection,
                        // so we don't need to force restart on user changes like before.
                        var currentAuthToken = APIService.GetHttpClient().DefaultRequestHeaders!.Authorization!.Parameter;
                        _accessToken = currentAuthToken!.Clone().ToString()!;
                        options.AccessTokenProvider = () => Task.FromResult(APIService.GetAccessToken())!;
                        // WebSockets is tried first, with long polling as the fallback when
                        // WebSockets cannot be used.
                        options.Transports = HttpTransportType.WebSockets | HttpTransportType.LongPolling;
                        options.Headers.Add("Accept", "application/json");

                        // The WebSocket and the HTTP handler both use ValidateCertificate, so
                        // every transport accepts the server certificate under the same rule.
                        options.WebSocketConfiguration = config =>
                        {
                            config.RemoteCertificateValidationCallback = ValidateCertificate;
                        };

                        options.HttpMessageHandlerFactory = (handler) =>
                        {
                            if (handler is HttpClientHandler clientHandler)
                            {
                                clientHandler.ServerCertificateCustomValidationCallback = ValidateCertificate;
                            }
                            return handler;
                        };
                    })
                .WithAutomaticReconnect(new RandomRetryPolicy(_connectivity))
                    .ConfigureLogging(logging =>
                    {
                        logging.AddDebug();
                    })
                    .Build();

                // Closed and Reconnecting both clear the UI flag, so it reads false from the first
                // sign of trouble.
                _connection.Closed += (error) =>
                {
                    _mainPageViewModel.IsSignalRConnected = false;
                    return Task.CompletedTask;
                };

                // Closed fires only once automatic reconnect has given up or the connection stops.
                // A connection that closed with an error is started again, each try after 1 to 5
                // whole seconds picked at random, until it is connected; one stopped on purpose
                // (no error) or dropped by DisconnectToSignalR or a newer connection stays closed.
                _connection.Closed += async (error) =>
                {
                    while (error != null && connection == _connection && connection.State == HubConnectionState.Disconnected)
                    {
                        await Task.Delay(1000 + (new Random().Next(0, 5) * 1000)).ConfigureAwait(true);
                        if (connection == _connection)
                        {
                            // A failed start returns false after its own 5-second wait, so each
                            // round of the loop lasts 6 to 10 seconds before the state is checked
                            // again.
                            await HubService.ConnectWithRetryAsync(connection, token).ConfigureAwait(true);
                        }
                    }
                };

                _connection.Reconnecting += (error) =>
                {
                    _mainPageViewModel.IsSignalRConnected = false;
                    return Task.CompletedTask;
                };

                // RegisterToGroup(true) does not reconnect here, because the connection is already
                // connected; it only invokes the group-join hub method again.
                _connection.Reconnected += async (connectionId) =>
                {
                    // for some reason, the reconnect puts us back on the group list, but doesn't add us back to the units.
                    await RegisterToGroup(true);
                    _mainPageViewModel.IsSignalRConnected = true;
                };

                try
                {
                    // The ReceiveMessage handler is registered before StartAsync so that no
                    // message is missed right after the start. Each connect builds a new
                    // connection, so handlers do not pile up on one connection.
                    ReceiveMessages();
                    success = await HubService.ConnectWithRetryAsync(_connection, token).ConfigureAwait(true);
                    if (!success)
                    {
                        _mainPageViewModel.IsSignalRConnected = false;
                        await App.LogInfo("SignalR connection failed", false);
                        return success;
                    }
                    else
                    {
                        _mainPageViewModel.IsSignalRConnected = true;
                        await App.LogInfo("SignalR connected", false);
                    }
                }
                catch (Exception e)
                {
                    // Errors from handler setup or the start are logged and leave success false.
                    // The outer catch covers building the connection.
                    await App.LogException(e, "Error", "", "OK");
                }
            }
            catch (Exception e)
            {
                await App.LogException(e, "Error", "", "OK");
            }
            return success;
        }

        public async Task DisconnectToSignalR()
        {
            // Dropped first, so its Closed handler does not start it again.
            var connection = _connection;
            _connection = null;
            // A stop raises Closed with a null error, which the restart loop ignores.
            if (connection != null && connection.State != HubConnectionState.Disconnected)
            {
                await connection.StopAsync();
            }
        }
        /// <summary>
        /// With tryReconnect set, a missing or unconnected connection is first rebuilt through
        /// ConnectSignalR. Groups are joined only if the connection is connected after that, and
        /// true means the join call completed. A hub error from InvokeAsync propagates to the
        /// caller.
        /// </summary>
        public async Task<bool> RegisterToGroup(bool tryReconnect = true)
        {
            bool success = false;
            if (tryReconnect)
            {
                if (_connection == null || _connection.State != HubConnectionState.Connected)
                {
                    await ConnectSignalR();
                }
            }
            if (_connection != null && _connection.State == HubConnectionState.Connected)
            {
                // A user whose role name contains the unit role key joins the groups for the unit
                // stored under DefaultUnitID. Any other user joins through AddToGroup.
                if (App.user.Role.Name.Contains(UserInfo.unitRole.Key))
                {
                    // -1 is passed when no unit has been chosen.
                    int UnitID = Preferences.Get("DefaultUnitID", -1);
                    await _connection.InvokeAsync("AddToUnitGroups", UnitID); // sign me up for all of them.
                }
                else
                {
                    await _connection.InvokeAsync("AddToGroup"); // sign me up for all of them.
                }
                success = true;
            }
            return success;
        }

        /// <summary>
        /// Connecting and reconnecting states count as not connected.
        /// </summary>
        public bool IsConnected => _connection != null && _connection.State == HubConnectionState.Connected;
        
        /// <summary>
        /// Both unregister calls do nothing when no connected connection exists; they never connect
        /// first.
        /// </summary>
        public async Task UnRegisterToGroup()
        {
            if (_connection != null && _connection.State == HubConnectionState.Connected)
            {
                await _connection.InvokeAsync("RemoveFromGroup");
            }
        }

        public async Task UnRegisterToSurveyGroups()
        {
            if (_connection != null && _connection.State == HubConnectionState.Connected)
            {
                await _connection.InvokeAsync("RemoveFromSurveyGroups");
            }
        }
        /// <summary>
        /// Accepts a certificate only when the platform's own validation found no errors, and logs
        /// the error flags otherwise. The log call is not awaited because the callback is
        /// synchronous.
        /// </summary>
        private bool ValidateCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate? certificate, System.Security.Cryptography.X509Certificates.X509Chain? chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors != System.Net.Security.SslPolicyErrors.None)
            {
                App.LogInfo("HubService.ValidateCertificate(): sslPolicyErrors=" + sslPolicyErrors.ToString(), true);
            }
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Subscribes the current connection, if there is one, to ReceiveMessage with a name and a
        /// message string. A name containing "deleted" in any case, such as "UnitDeleted", goes to
        /// DataDeleteReceived unparsed. Any other message is a JSON envelope whose Name picks the
        /// type its Content is deserialized into, and the result is raised through
        /// DataUpdateReceived. The outer name only chooses between these two paths; the envelope's
        /// Name decides the type.
        /// </summary>
        public void ReceiveMessages()
        {
            
            _connection?.On<string, string>("ReceiveMessage", async (name, message) =>
            {
                
                try
                {
                    object dataUpdateObject = null;

                    // Ignore Unknown messages
                    if (!string.IsNullOrEmpty(name))
                    {
                        // Pass deletions to the UI thread
                        
                        if (name.ToLower().Contains("deleted"))
                        {
                            Shell.Current.Dispatcher.Dispatch(() =>
                            {
                                DataDeleteReceived?.Invoke(name, message);
                            });
                            return;
                        }
                        // A message that is not valid JSON throws here and is logged by the catch
                        // below, and no event is raised.
                        var nvc = JsonConvert.DeserializeObject<NameVersionContent>(message);
                        if (nvc != null)
                        {
                            if (nvc.Name == "EnrollmentNumberDto")
                            {
                                dataUpdateObject = JsonConvert.DeserializeObject<EnrollmentNumberDto>(nvc.Content);
                            }
                            else if (nvc.Name == "Enrollment")
                            {
                                dataUpdateObject = JsonConvert.DeserializeObject<ActDataModels.Models.Enrollment>(nvc.Content);
                            }
                            else if (nvc.Name == "EnrollmentDto")
                            {
                                dataUpdateObject = JsonConvert.DeserializeObject<EnrollmentDto>(nvc.Content);
                            }
                            else if (nvc.Name == "MissionDto")
                            {
                                dataUpdateObject = JsonConvert.DeserializeObject<MissionDto>(nvc.Content);
                            }
                            else if (nvc.Name == "Mission")
                            {
                                dataUpdateObject = JsonConvert.DeserializeObject<Mission>(nvc.Content);
                            }
                            else if (nvc.Name == "MyVeryOwnInfo")
                            {
                                dataUpdateObject = JsonConvert.DeserializeObject<MyVeryOwnInfo>(nvc.Content);
                            }
                            else if (nvc.Name == "UserDto")
                            {
                                dataUpdateObject = JsonConvert.DeserializeObject<UserDto>(nvc.Content);
                            }
                            else if (nvc.Name == "GroupDto")
                            {
                                dataUpdateObject = JsonConvert.DeserializeObject<GroupDto>(nvc.Content);
                            }
                            else if (nvc.Name == "SurveyAnswerNumbersList")
                            {
                                dataUpdateObject = JsonConvert.DeserializeObject<SurveyAnswerNumbersList>(nvc.Content);
                            }
                            else if (nvc.Name == "SurveyQuestionDto")
                            {
                                dataUpdateObject = JsonConvert.DeserializeObject<SurveyQuestionDto>(nvc.Content);
                            }
                            else if (nvc.Name == "SurveyQuestion")
                            {
                                // Survey questions are not passed on
                            }
                            else if (nvc.Name == "UnavailableScheduleCrewMemberDto")
                            {
                                dataUpdateObject = JsonConvert.DeserializeObject<UnavailableScheduleCrewMemberDto>(nvc.Content);
                            }
                            else
                            {
                                // Unknown envelope names are logged and leave dataUpdateObject
                                // null, so no event is raised.
                                await App.LogInfo("Received unsupported messagetype from SignalR: " + nvc.Name, true);
                            }
                        }
                    }


                    // Pass payload back to handlers if it was decoded
                    if (dataUpdateObject != null)
                    {
                        DataUpdateReceived?.Invoke(dataUpdateObject);
                    }
                }
                catch (Exception e)
                {
                    // Don't pass back, message could not be handled
                    await App.LogException(e, "Error", "", "OK");
                }
            });
        }

        /// <summary>
        /// Starts the given connection once and reports the outcome. Success resets the shared
        /// retry counter. Failure waits 5 seconds and then returns false, except when the token is
        /// cancelled, which returns false at once. A null connection is reported as success without
        /// starting anything.
        /// </summary>
        public static async Task<bool> ConnectWithRetryAsync(HubConnection connection, CancellationToken token)
        {
            try
            {
                if (connection != null)
                {
                    await connection.StartAsync(token).ConfigureAwait(true);
                }
                HubService.RandomRetryPolicy.retryCount = 0;
                return true;

            }
            catch when (token.IsCancellationRequested)
            {
                return false;
            }
            catch (Exception)
            {
                await Task.Delay(5000, token).ConfigureAwait(true);
                return false;
            }
        }

        /// <summary>
        /// Retry policy for automatic reconnect. It never returns null, so automatic reconnect
        /// keeps trying instead of giving up.
        /// </summary>
        public class RandomRetryPolicy : IRetryPolicy
        {
            /// <summary>
            /// Static, so every policy instance shares one count. It grows on each retry made with
            /// internet access and is reset by ConnectWithRetryAsync after a successful start.
            /// </summary>
            public static int retryCount;
            IConnectivity _connectivity;

            public RandomRetryPolicy(IConnectivity connectivity)
            {
                _connectivity = connectivity;
            }

            public TimeSpan? NextRetryDelay(RetryContext retryContext)
            {
                // Without internet access each retry waits 15 seconds and the counter does not
                // grow. With access every delay is 10 seconds, so the delay contains no
                // randomness.
                if (_connectivity != null)
                {
                    if (_connectivity.NetworkAccess != NetworkAccess.Internet)
                    {
                        return TimeSpan.FromSeconds(15);
                    }
                }
                retryCount++;
                if (retryContext.RetryReason is HttpRequestException httpException)
                {
                    // An unauthorized reconnect is dropped and a fresh connection is built so the
                    // next start fetches the current token. ConnectSignalR stops the old connection
                    // itself; it is not awaited here, as that stop waits for this reconnect loop.
                    if (httpException.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        var hubService = ServiceHelper.GetService<HubService>();
                        _ = hubService.ConnectSignalR();
                    }
                }
                return TimeSpan.FromSeconds(10);
            }
        }
    }
}
