using QualaRen.Core;
using QualaRen.Core.OnTripCore;
using QualaRen.Core.Repository.InstanceModels;
using QualaRen.Core.ExternalServices;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using ActDataModels.DTO;
using Microsoft.Maui.Controls;

namespace QualaRen.View
{
    public partial class MainPage : ContentPage
    {
        private LocationData currentLocation;
        private const string API_KEY = "YOUR_API_KEY";

        // Pixel size of 1 square meter at zoom level 17
        // At zoom level 17, resolution is about 1.194 meters per pixel at equator
        // Since 1 meter ≈ 0.838 pixels at zoom 17, we'll set a grid size that will produce blocks of approximately 1 square meter
        private const int GRID_CELL_SIZE = 1; // 1 pixel grid for a closer approximation


        // Dictionary to store road detection results by location coordinates
        // Format: "latitude,longitude" -> true/false
        private Dictionary<string, bool> roadDetectionCache = new Dictionary<string, bool>();
        // Flag to enable/disable road detection visualization
        private bool showRoadDetection = true;




        public MainPage()
        {
            InitializeComponent();

            // Initialize the grid view and connect it to the map
            map.Children.Add(gridView);
            // Handlers are attached to shared singletons, so they stay attached as long as this
            // page instance holds them.
            RecordingService.Instance.Done += OnTripFinished;
            TrackingService.Instance.LocationRecorded += OnLocationRecorded;

            // Start periodic updates but check progress before updating
            Dispatcher.StartTimer(TimeSpan.FromMilliseconds(1000), () =>
            {
                // The timer fires every second whether or not the previous check has finished, so
                // the task is discarded and checks can overlap.
                _ = CheckProgressAndUpdateMap();
                // Returning true keeps the timer running for the life of the page; false would
                // stop it after this tick.
                return true;
            });
        }

        private void OnTripFinished(object? sender, uint squaresAnalyzed)
        {
            // The alert task is discarded so the event handler returns without waiting for the
            // user to close it.
            _ = DisplayAlert("Analysis Complete", $"We analyzed {squaresAnalyzed} squares in this trip", "Ok");
        }
        // Cancellation token source for road detection operation
        private CancellationTokenSource roadDetectionCts = new CancellationTokenSource();

    }
}
