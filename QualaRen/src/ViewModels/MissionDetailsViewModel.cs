/*
 * Holds the mission passed in by Shell navigation and builds two position-based outputs from it: a
 * static map image and an external map link. Both outputs do nothing or return null when either
 * coordinate is missing.
 */
using System.Globalization;
using ActDataModels.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QualaRen.Services;

namespace QualaRen.ViewModels
{
    /// <summary>
    /// One mission opened from the unit's mission list, with a map of its position.
    /// </summary>
    [QueryProperty("Mission", "Mission")]
    public partial class MissionDetailsViewModel : BaseViewModel
    {
        /// <summary>
        /// Used only to look up the map service key from the organization's config.
        /// </summary>
        private readonly APIService apiService;

        /// <summary>
        /// The "Mission" query parameter sets this property; the generated setter then raises
        /// change for MissionMapImage so the bound image reloads.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(MissionMapImage))]
        private Mission mission;

        public MissionDetailsViewModel(APIService apiService)
        {
            this.apiService = apiService;
        }

        /// <summary>
        /// A static map image centred on the mission's position.
        /// </summary>
        public ImageSource MissionMapImage => Mission?.PosLat == null || Mission?.PosLon == null ? null :
            ImageSource.FromUri(new Uri(string.Format(CultureInfo.InvariantCulture,
                "https://atlas.microsoft.com/map/static?api-version=2024-04-01&center={0},{1}&zoom=14&width=300&height=300&pins=default||{0} {1}&subscription-key={2}",
                Mission.PosLon, Mission.PosLat, apiService.ConfigEndpoint.GetConfigValueByName(Config.AzureMapSubscriptionKey, App.AzureSubscriptionKey))));

        /// <summary>
        /// The map URL above puts longitude first, while this search query puts latitude first; for
        /// lat 60.17, lon 24.94 it gives query=60.17,24.94. InvariantCulture keeps dot decimals, so
        /// the comma stays a separator in any culture.
        /// </summary>
        [RelayCommand]
        async Task OpenMap()
        {
            if (Mission?.PosLat == null || Mission?.PosLon == null)
                return;
            await Launcher.Default.OpenAsync(new Uri(string.Format(CultureInfo.InvariantCulture,
                "https://www.google.com/maps/search/?api=1&query={0},{1}", Mission.PosLat, Mission.PosLon)));
        }
    }
}
