/*
 * Lets the user adjust an estimated arrival time, in minutes, for a station passed in through
 * navigation, either by stepping it by hand or by asking the routing service for a travel
 * estimate. The value starts as a copy of the main page view model's arrival time and is written
 * back there only when the change is confirmed, after which the page navigates back. Route
 * estimation pairs the device position with the station coordinates and reverse geocodes both
 * points into a readable route description.
 */
using ActDataModels.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QualaRen.Resources.Languages;
using QualaRen.Services;
using Microsoft.Maui.Devices.Sensors;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace QualaRen.ViewModels
{
    [QueryProperty("MyStation", "MyStation")]
    public partial class ChangeArrivalTimeViewModel : BaseViewModel
    {
        /// <summary>
        /// Owns the arrival time shown elsewhere; this class reads it only at construction and
        /// writes it only on confirm.
        /// </summary>
        MainPageViewModel missionsViewModel;

        IGeolocation geolocation;
        APIService apiservice;

        [ObservableProperty]
        QualaRen.Models.Station myStation;

        [ObservableProperty]
        int arrivalTimeMinutes;

        [ObservableProperty]
        string routePathString;

        public ChangeArrivalTimeViewModel(MainPageViewModel missionsViewModel, APIService apiservice, IGeolocation geolocation)
        {
            this.missionsViewModel = missionsViewModel;
            // Working copy: edits stay local until ConfirmArrivalTimeChange pushes them back, so
            // leaving without confirming discards them.
            ArrivalTimeMinutes = missionsViewModel.ArrivalTimeMinutes;

            this.geolocation = geolocation;
            this.apiservice = apiservice;
        }

        /// <summary>
        /// The step arrives as text from the view, and negative values subtract; unparsable text
        /// adds nothing. The total is clamped at zero, so 3 plus "-5" gives -2 and becomes 0.
        /// </summary>
        [RelayCommand]
        private void AddMinutes(string minutes)
        {
            int min = 0;
            if (Int32.TryParse(minutes, out min))
            {
                ArrivalTimeMinutes += min;
            }

            if (ArrivalTimeMinutes <= 0)
            {
                ArrivalTimeMinutes = 0;
            }
        }

        [RelayCommand]
        private async Task ConfirmArrivalTimeChange()
        {
            try
            {
                // Assigning to the shared view model is what commits the change; the ".." route
                // then returns to the previous page.
                missionsViewModel.ArrivalTimeMinutes = ArrivalTimeMinutes;

                await Shell.Current.GoToAsync("..", true);
            }
            catch (Exception exp)
            {
                await App.LogException(exp, "Error", "Unable to confirm ArrivalTimeChange");
            }
        }

        [RelayCommand]
        private async Task GetRouteToStationFromApi()
        {
            IsBusy = true;

            try
            {
                // The first attempt uses the default request; only if it yields no position is a
                // second, medium-accuracy request made that may wait up to 30 seconds.
                Location myLocation = await geolocation.GetLocationAsync();

                if (myLocation == null)
                {
                   //couldnt get the cached location, try for a new, this is slower

                   myLocation = await geolocation.GetLocationAsync(new GeolocationRequest
                    {
                        DesiredAccuracy = GeolocationAccuracy.Medium,
                        Timeout = TimeSpan.FromSeconds(30)
                    });
                }

                if (myLocation == null)
                {
                    await Shell.Current.DisplayAlert(Strings.Problem, Strings.CantGetArrivalTimeMyLocationIsUnknown, "OK");
                    return;

                }
              
                // Zero is treated the same as a missing value for either coordinate.
                if (MyStation.Latitude == null || MyStation.Longitude == null || MyStation.Latitude == 0 || MyStation.Longitude == 0)
                {
                    await Shell.Current.DisplayAlert(Strings.Problem, Strings.CantGetArrivalTimeStationLocationIsUnknown, "OK");
                    return;
                }

                // The DTO takes longitude first, then latitude. The list order, start then
                // station, also fixes the order of the route description built below.
                WgsPositionDto startPoint = new WgsPositionDto(myLocation.Longitude, myLocation.Latitude);

                List<WgsPositionDto> routePoints = new() { startPoint, new WgsPositionDto(MyStation.Longitude.Value, MyStation.Latitude.Value) };

                var response = await apiservice.RoutingEndpoint.GetRouteSummary(routePoints);

                if (!response.IsSuccessStatusCode)
                {
                    await Shell.Current.DisplayAlert(Strings.Problem, Strings.CantGetRouteInfoFromRouteService, "OK");
                    await App.LogInfo("Reitin tietoja ei saatu reittipalvelusta: " + response.StatusCode + " " + response.ReasonPhrase, true);
                    return;
                }

                var responseString = await response.Content.ReadAsStringAsync();

                if (responseString == string.Empty)
                {
                    await Shell.Current.DisplayAlert(Strings.Problem, Strings.CantGetRouteInfoFromRouteService, "OK");
                    await App.LogInfo("Reitin tietoja ei saatu reittipalvelusta: responseString: '" + responseString + "'", true);
                    return;
                }

                var summary = JsonConvert.DeserializeObject<RouteDirectionsSummaryDto>(responseString);
                // Only the first route is used, and the cast drops the fraction, so 17.9 minutes
                // becomes 17.
                ArrivalTimeMinutes = (int)summary.Routes[0].Summary.TravelTimeDuration?.TotalMinutes;

                // Cleared so a repeated call does not append to an earlier description.
                RoutePathString = string.Empty;

                foreach (var geoPosition in routePoints)
                {
                    var addressSearchResponse = await apiservice.RoutingEndpoint.GetAddress(geoPosition);

                    if (addressSearchResponse.IsSuccessStatusCode)
                    {
                        var addressSearchResponseString = await addressSearchResponse.Content.ReadAsStringAsync();
                        var queryResults = JsonConvert.DeserializeObject<ReverseSearchAddressResultDto>(addressSearchResponseString);

                        if (queryResults != null)
                        {

                            // A separator goes in only when text already exists, giving "start
                            // address - station address"; a point whose lookup fails adds nothing.
                            if (RoutePathString.Length > 0)
                            {
                                RoutePathString += " - ";
                            }

                            var addressResult = queryResults.Addresses.FirstOrDefault();

                            if (addressResult != null)
                            {
                                // Street and number are preferred, then the street name alone; the
                                // municipality follows after a comma.
                                if (addressResult.Address.StreetNameAndNumber != null)
                                {
                                    RoutePathString += addressResult.Address.StreetNameAndNumber + ", " + addressResult.Address.Municipality;
                                }
                                else
                                { //fall back to when no streetNameAndNumber is know
                                  RoutePathString += addressResult.Address.StreetName + ", " + addressResult.Address.Municipality;
                                }
                            }
                            else
                            { //fall back to when no address is know
                                // With no address found, the raw coordinates are written latitude
                                // first.
                                RoutePathString += geoPosition.PosLat.ToString() + ", " + geoPosition.PosLon.ToString();
                            }
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                await App.LogException(exp, "Error!", "Unable to route to station");
            }
            finally
            {
                // Also runs on the early returns and after logged exceptions, so the busy flag is
                // always cleared.
                IsBusy = false;
            }
        }

  
    }
}
