/*
 * Starts the application: it builds the shell, loads settings from a JSON file embedded in the
 * assembly, picks the UI culture, and holds static helpers for logging errors and info. The
 * constructor stores the injected flyout header control and API service in static fields.
 * LogException, LogInfo and AddFlyoutMenusDetails read those fields later. AddFlyoutMenusDetails
 * rebuilds the shell's flyout from the static user's role: it removes the known routes, then adds
 * one group of pages for that role and navigates to it. It runs again whenever the localization
 * manager raises PropertyChanged, so menu titles follow the current language.
 */
using QualaRen.View;
using System.ComponentModel;
using QualaRen.Services;
using ActDataModels.Models;
using QualaRen.Models;
using QualaRen.ViewModels;
using QualaRen.Helpers;
using System.Globalization;
using QualaRen.Resources.Languages;
using QualaRen.Controls;
using Microsoft.Extensions.Configuration;
using System.Reflection;
using Microsoft.Maui.Devices;
using System.Diagnostics;
using System.Net.Http;
using System.Net;
using Microsoft.Maui.Controls.PlatformConfiguration;

namespace QualaRen
{
    public partial class App : Application
    {
        #region Data members
        internal static string AzureSubscriptionKey = "YOUR_AZURE_MAPS_SUBSCRIPTION_KEY";
        /// <summary>
        /// Default API address; the constructor overwrites it with the value from the embedded
        /// settings.
        /// </summary>
        public static string APIBaseAddress = "https://localhost:7138";
        /// <summary>
        /// Read by AddFlyoutMenusDetails to choose the flyout menu; while it is null, that method
        /// only removes the role pages and adds none.
        /// </summary>
        public static UserInfo? user;
        /// <summary>
        /// Static so that the static AddFlyoutMenusDetails can reassign it as the shell's flyout
        /// header on each rebuild.
        /// </summary>
        private static FlyoutHeaderControl flyoutHeaderControl;
        internal static string AppLifeCycleState = "CLOSED";
        /// <summary>
        /// Shared by the static logging and menu methods; LogException checks it for null, while
        /// LogInfo and the unit branch of AddFlyoutMenusDetails use it directly.
        /// </summary>
        static APIService? apiservice;
        /// <summary>
        /// Built from the embedded settings stream in the constructor and kept for later lookups.
        /// </summary>
        internal static IConfiguration AppConfiguration;

        #endregion Data members
        #region Constructors
        /// <summary>
        /// The order of steps matters: the statics are stored before anything can log, the shell
        /// exists before the culture is set, and the PropertyChanged handler is attached only after
        /// the first SetCulture, so applying the start-up culture does not itself rebuild the
        /// flyout.
        /// </summary>
        public App(AppShellViewModel shellModel, FlyoutHeaderControl flyoutHeaderControl, APIService apiservice)
        {
            InitializeComponent();
            App.flyoutHeaderControl = flyoutHeaderControl;
            App.apiservice = apiservice;
            // Unhandled exceptions from any thread are routed to LogException through this
            // handler.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            MainPage = new AppShell(shellModel);

            Assembly myAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            // Manifest resource names are prefixed with the assembly's root name, so the lookup is
            // the assembly name followed by ".appsettings.json".
            string jsonFilePath = Assembly.GetExecutingAssembly().GetName().Name + ".appsettings.json"; 
            using Stream? stream = myAssembly.GetManifestResourceStream(jsonFilePath);
            // The stream is disposed at the end of the constructor, which is fine because Build
            // reads the JSON immediately.
            AppConfiguration = new ConfigurationBuilder().AddJsonStream(stream).Build();
            
            // Binds the "App" section onto the AppConfiguration class at the end of this file; the
            // JSON key must match the APIBaseAddress property name.
            APIBaseAddress = AppConfiguration.GetSection("App").Get<AppConfiguration>().APIBaseAddress;
            // On Android a local-host address is replaced with the emulator's alias for the host
            // machine, keeping the same port, because local host inside the emulator is the
            // emulator itself.
            if (APIBaseAddress.Contains("localhost") && DeviceInfo.Platform == DevicePlatform.Android)
            {
                APIBaseAddress = "https://10.0.2.2:7138";
            }
            //set language
            string lang = Preferences.Get("Culture", Strings.Culture.TwoLetterISOLanguageName).ToLower();
            // The saved "Culture" preference, or the resource culture's two-letter code, is
            // lower-cased to match the lower-case enum member names. If TryParse fails, culture
            // stays Finnish; for example, a stored "FI" becomes "fi" and parses, while an
            // unsupported code keeps the Finnish default.
            SettingsViewModel.SupportedLangs l = SettingsViewModel.SupportedLangs.fi;
            CultureInfo culture = CultureInfo.GetCultureInfo(SettingsViewModel.SupportedLangs.fi.ToString());
            if (Enum.TryParse(lang, out l))
            {
                culture = CultureInfo.GetCultureInfo(l.ToString());
            }
            LocalizationResourceManager.Instance.SetCulture(culture);
            LocalizationResourceManager.Instance.PropertyChanged += LocalizationResourceManager_PropertyChanged;
        }
        #endregion Constructors
        #region Main functions
        /// <summary>
        /// async void is required by the event signature; the awaited call cannot propagate
        /// failures back to the runtime, and LogException swallows its own errors anyway.
        /// </summary>
        async void CurrentDomain_UnhandledException(object? sender, UnhandledExceptionEventArgs e)
        {
            Exception? ex = e.ExceptionObject as Exception;
            await LogException(ex, Strings.Error, "Hallitsematon sovellusvirhe", "OK");
        }
        /// <summary>
        /// Builds a message-plus-type-plus-stack string, optionally shows an alert, and then posts
        /// the string to the API logger. Any exception inside is swallowed, so callers can await it
        /// without a try block.
        /// </summary>
        public static async Task LogException(Exception? ex, string? title = "Error", string? message = "", string? buttontext = "OK")
        {
            try {
                string stacktrace = $"{message}: {ex.GetType().ToString()} {ex.Message}\n{ex.StackTrace}";

                // Passing null as buttontext suppresses the alert path entirely, whatever the
                // server setting says.
                if (buttontext != null)
                {
                    bool showresult = false;
                    if (apiservice != null)
                    {
                        // The server-side setting decides whether users see error alerts. If the
                        // value is missing or not a valid boolean, TryParse leaves showresult
                        // false, so no alert is shown.
                        bool.TryParse(apiservice.ConfigEndpoint.GetConfigValueByName("MauiAppShowErrorMessages", "false"), out showresult);
                    }

                    if (showresult)
                    {
                        // The alert is queued on the shell's dispatcher because the exception may
                        // arrive on a background thread, and DisplayAlert must run on the UI
                        // thread.
                        Shell.Current.Dispatcher.Dispatch(async () =>
                        {
                            await Current.MainPage.DisplayAlert(title, message + ": " + ex.Message, buttontext);
                        });
                    }
                }

                // Logging to the API is skipped for WebException, for HttpRequestException with no
                // status code (no HTTP response was received), and for TaskCanceledException. In
                // these cases the request never got an answer, so posting the log through the same
                // API would usually fail too.
                if (!(ex is WebException) && !(ex is HttpRequestException { StatusCode: null }) && !(ex is TaskCanceledException) && apiservice != null)
                {
                    await apiservice.LoggerEndpoint.PostLogDebugString(stacktrace);
                }
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Prefixes the message with the local time and posts it as an info log unless sendToApi is
        /// false, in which case nothing is sent.
        /// </summary>
        public static async Task LogInfo(string? message, bool sendToApi = true)
        {
            try
            {
                string logstr = DateTime.Now.ToString() + " " + message;
                if (sendToApi)
                {
                    await apiservice.LoggerEndpoint.PostLogInfoString(logstr);
                }
            }
            catch (HttpRequestException ex)
            {
                // A Bad Gateway reply marks the API service as disconnected; other HTTP errors and
                // all other exceptions are ignored.
                if (ex.StatusCode == HttpStatusCode.BadGateway)
                {
                    apiservice.IsConnected = false;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Fires on any localization property change and rebuilds the flyout so the Strings-based
        /// titles use the new culture.
        /// </summary>
        private async void LocalizationResourceManager_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            await AddFlyoutMenusDetails();
        }
        /// <summary>
        /// The four known routes are removed first so that a rebuild, after login or a language
        /// change, replaces the old group instead of adding a second one. Roles are tested crew,
        /// then staff, then unit; a role name containing several keys gets the first match only.
        /// </summary>
        public static async Task AddFlyoutMenusDetails()
        {
            // The header control is reassigned on every call so the current shell always shows it.
            Shell.Current.FlyoutHeader = flyoutHeaderControl;
            ShellItem? ulist = Shell.Current.Items.Where(f => f.Route == "MainPage").FirstOrDefault();
            if (ulist != null)
            {
                Shell.Current.Items.Remove(ulist);
            }
            ShellItem? usurvey = Shell.Current.Items.Where(f => f.Route == "SurveyPage").FirstOrDefault();
            if (usurvey != null)
            {
                Shell.Current.Items.Remove(usurvey);
            }

            ShellItem? usettings = Shell.Current.Items.Where(f => f.Route == "SettingsPage").FirstOrDefault();
            if (usettings != null)
            {
                Shell.Current.Items.Remove(usettings);
            }

            ShellItem? uuser = Shell.Current.Items.Where(f => f.Route == "UserProfilePage").FirstOrDefault();
            if (uuser != null)
            {
                Shell.Current.Items.Remove(uuser);
            }

            // Matching uses Contains on the role name, so any name that includes the crew key
            // qualifies.
            if (user != null && user.Role.Name.Contains(UserInfo.crewRole.Key))
            {
                // The crew group offers missions, surveys, settings and profile, and opens on
                // MainPage.
                FlyoutItem item = new FlyoutItem
                {
                    Title = "Miehistön etusivu",
                    Route = "MainPage",
                    FlyoutDisplayOptions = FlyoutDisplayOptions.AsMultipleItems,
                    Items =
                    {
                        new ShellContent
                        {
                            Icon = "alarmbell24",
                            Title = Strings.Missions,
                            ContentTemplate = new DataTemplate(typeof(View.MainPage)),
                            Route = "MainPage"
                        },
                        new ShellContent
                        {
                            Icon = "survey",
                            Title = Strings.Surveys,
                            ContentTemplate = new DataTemplate(typeof(View.SurveyPage)),
                            Route = "SurveyPage"
                        },
                        new ShellContent
                        {
                            Icon = "ic_settings_24px",
                            Title = Strings.Settings,
                            ContentTemplate = new DataTemplate(typeof(View.SettingsPage)),
                            Route = "SettingsPage"
                        },
                        new ShellContent
                        {
                            Icon = "ic_person_24px",
                            Title = Strings.User,
                            ContentTemplate = new DataTemplate(typeof(View.UserProfilePage)),
                            Route = "UserProfilePage"
                        }
                    }
                };

                #region The first shell page opens only once
                if (!Shell.Current.Items.Contains(item))
                {
                    Shell.Current.Items.Add(item);
                    // On WinUI the navigation is queued on the dispatcher instead of being awaited
                    // inline, so this method returns before the page change happens.
                    if (DeviceInfo.Platform == DevicePlatform.WinUI)
                    {
                        Shell.Current.Dispatcher.Dispatch(async () =>
                        {
                            await Shell.Current.GoToAsync("//MainPage");
                        });
                    }
                    else
                    {
                        await Shell.Current.GoToAsync("//MainPage");
                    }
                }
                #endregion The first shell page opens only once
            }
            else if (user != null && user.Role.Name.Contains(UserInfo.staffRole.Key))
            {
                // The staff group has no missions page; it opens on SurveyPage.
                FlyoutItem item = new FlyoutItem
                {
                    Title = "Kyselyt",
                    Route = "SurveyPage",
                    FlyoutDisplayOptions = FlyoutDisplayOptions.AsMultipleItems,
                    Items =
                    {
                        new ShellContent
                        {
                            Icon = "survey",
                            Title = Strings.Surveys,
                            ContentTemplate = new DataTemplate(typeof(View.SurveyPage)),
                            Route = "SurveyPage"
                        },
                        new ShellContent
                        {
                            Icon = "ic_settings_24px",
                            Title = Strings.Settings,
                            ContentTemplate = new DataTemplate(typeof(View.SettingsPage)),
                            Route = "SettingsPage"
                        },
                        new ShellContent
                        {
                            Icon = "ic_person_24px",
                            Title = Strings.User,
                            ContentTemplate = new DataTemplate(typeof(View.UserProfilePage)),
                            Route = "UserProfilePage"
                        }
                    }
                };

                #region The first shell page opens only once
                if (!Shell.Current.Items.Contains(item))
                {
                    Shell.Current.Items.Add(item);
                    if (DeviceInfo.Platform == DevicePlatform.WinUI)
                    {
                        Shell.Current.Dispatcher.Dispatch(async () =>
                        {
                            await Shell.Current.GoToAsync("//SurveyPage");
                        });
                    }
                    else
                    {
                        await Shell.Current.GoToAsync("//SurveyPage");
                    }
                }
                #endregion The first shell page opens only once
            }
            else if (user != null && user.Role.Name.Contains(UserInfo.unitRole.Key))
            {
                // The unit group swaps surveys for a unit selection page. Its start page depends
                // on the saved default unit: it is checked against the server before navigating.
                FlyoutItem item = new FlyoutItem
                {
                    Title = "Yksikön etusivu",
                    Route = "MainPage",
                    FlyoutDisplayOptions = FlyoutDisplayOptions.AsMultipleItems,
                    Items =
                    {
                        new ShellContent
                        {
                            Icon = "alarmbell24",
                            Title = Strings.Missions,
                            ContentTemplate = new DataTemplate(typeof(View.MainPage)),
                            Route = "MainPage"
                        },
                        new ShellContent
                        {
                            Icon = "auto",
                            Title = Strings.SelectUnit,
                            ContentTemplate = new DataTemplate(typeof(View.SelectEntityPage)),
                            Route = "SelectEntityPage"
                        },
                        new ShellContent
                        {
                            Icon = "ic_settings_24px",
                            Title = Strings.Settings,
                            ContentTemplate = new DataTemplate(typeof(View.SettingsPage)),
                            Route = "SettingsPage"
                        },
                        new ShellContent
                        {
                            Icon = "ic_person_24px",
                            Title = Strings.User,
                            ContentTemplate = new DataTemplate(typeof(View.UserProfilePage)),
                            Route = "UserProfilePage"
                        }
                    }
                };

                #region The first shell page opens only once
                if (!Shell.Current.Items.Contains(item))
                {
                    Shell.Current.Items.Add(item);
                    // A stored ID of -1 means no default unit has been chosen; the stored name is
                    // used below to detect a rename on the server.
                    int unitID = Preferences.Get("DefaultUnitID", -1);
                    string unitName = Preferences.Get("DefaultUnit", "");
                    Entity? myEntity = null;
                    try
                    {
                        if (unitID != -1)
                        {
                            myEntity = await apiservice.EntityEndpoint.GetEntityAsync(unitID);
                        }
                    }
                    catch (HttpRequestException exhr)
                    {
                        // A 404 means the saved unit is gone, so the preference is reset and the
                        // user is sent to select a new one. Other HTTP errors leave myEntity null
                        // with the ID kept, which leads to the plain MainPage branch.
                        if (exhr.StatusCode == HttpStatusCode.NotFound)
                        {
                            //not existing anymore
                            unitID = -1;
                            Preferences.Set("DefaultUnitID", -1);
                        }
                    }
                    if (DeviceInfo.Platform == DevicePlatform.WinUI)
                    {
                        Shell.Current.Dispatcher.Dispatch(async () =>
                        {
                            // The routes differ on purpose: "SelectEntityPage" is relative and
                            // pushes onto the stack, while "//MainPage" is absolute and resets to
                            // the group root.
                            if (unitID == -1)
                            {
                                await Shell.Current.GoToAsync("SelectEntityPage");
                            }
                            else if (myEntity != null && !myEntity.Name.Equals(unitName))
                            {
                                // For example, if the saved name is "Unit A" and the server now
                                // returns "Unit B" for the same ID, the user is asked to accept
                                // "Unit B". Accepting stores the new name and ID, and declining
                                // opens the unit selection page.
                                bool answer = await Shell.Current.DisplayAlert(Strings.Confirmation, string.Format(Strings.DefaultUnitNameHasChangedAcceptNew, unitName, myEntity.Name), Strings.Accept, Strings.SelectUnit);
                                if (answer)
                                {
                                    Preferences.Set("DefaultUnit", myEntity.Name);
                                    Preferences.Set("DefaultUnitID", myEntity.Id);
                                }
                                else
                                {
                                    await Shell.Current.GoToAsync("SelectEntityPage");
                                }
                            }
                            else
                            {
                                await Shell.Current.GoToAsync("//MainPage");
                            }
                        });
                    }
                    else
                    {
                        // Same decision as the WinUI branch above, but it is awaited directly
                        // instead of being dispatched.
                        if (unitID == -1)
                        {
                            await Shell.Current.GoToAsync("SelectEntityPage");
                        }
                        else if (myEntity != null && !myEntity.Name.Equals(unitName))
                        {
                            bool answer = await Shell.Current.DisplayAlert(Strings.Confirmation, string.Format(Strings.DefaultUnitNameHasChangedAcceptNew, unitName, myEntity.Name), Strings.Accept, Strings.SelectUnit);
                            if (answer)
                            {
                                Preferences.Set("DefaultUnit", myEntity.Name);
                                Preferences.Set("DefaultUnitID", myEntity.Id);
                            } 
                            else
                            {
                                await Shell.Current.GoToAsync("SelectEntityPage");
                            }
                        } 
                        else
                        {
                            await Shell.Current.GoToAsync("//MainPage");
                        }
                    }
                }
                #endregion The first shell page opens only once
            }
        }
        #endregion Main functions
    }
    /// <summary>
    /// Binding target for the "App" settings section; only APIBaseAddress is read, and it stays
    /// null if the key is absent from the JSON.
    /// </summary>
    internal class AppConfiguration
    {
        public string APIBaseAddress { get; set; }
    }
}
