/*
 * Calls the API's routing routes: a route summary between two positions and an address lookup for
 * one position. Both methods return the raw HttpResponseMessage without checking its status, so
 * callers must inspect and dispose it.
 */
using ActDataModels.Models;
using System.Globalization;

namespace QualaRen.Services.Endpoints
{
    public class RoutingEndpoint
    {

        public async Task<HttpResponseMessage> GetRouteSummary(List<WgsPositionDto> routePoints)
        {
            Uri absoluteUri = new Uri(App.APIBaseAddress + "/Routing/GetRouteSummary");
            var urlBuilder = new UriBuilder(absoluteUri);

            /* No own class, but uses filtered/QueryString */
            string parameters = string.Empty;
            if (routePoints is not null && routePoints.Any())
            {
                parameters = "?" + string.Join("&", (routePoints.Select(x => "routePoints=%7B%0A%20%20%20%20%22posLat%22%3A%20" + x.PosLat.ToString() +
                    "%2C%0A%20%20%20%20%22posLon%22%3A%20" + x.PosLon.ToString() +
                    "%2C%0A%20%20%20%20%22posHeight%22%3A%20" + x.PosHeight.ToString() +
                    "%2C%0A%20%20%20%20%22posSpeed%22%3A%20" + x.PosSpeed.ToString() +
                    "%2C%0A%20%20%20%20%22posHeading%22%3A%20" + x.PosHeading.ToString() +
                    "%2C%0A%20%20%20%20%22posSats%22%3A%20" + x.PosSats.ToString() +
                    "%2C%0A%20%20%20%20%22posQuality%22%3A%20" + x.PosQuality.ToString() +
                    "%2C%0A%20%20%20%20%22posAccuracy%22%3A%20" + x.PosAccuracy.ToString() +
                    "%2C%0A%20%20%20%20%22posReason%22%3A%20" + x.PosAccuracy.ToString() +
                    "%2C%0A%20%20%20%20%22posTime%22%3A%20%22" + Newtonsoft.Json.JsonConvert.SerializeObject(x.PosTime).Replace("\"", "") +
                    "%22%0A%20%20%7D")));

                // The path uses only the first two points, start lat,lon then end lat,lon,
                // followed by fixed options, e.g. "/10.5,20.25,11.75,21.5,Fastest,True,Car".
                // InvariantCulture keeps a dot as the decimal separator, so the values do not
                // clash with the commas. A null coordinate adds nothing between its commas.
                parameters = "/" + routePoints[0].PosLat?.ToString(CultureInfo.InvariantCulture) + "," + routePoints[0].PosLon?.ToString(CultureInfo.InvariantCulture) + "," + routePoints[1].PosLat?.ToString(CultureInfo.InvariantCulture) + "," + routePoints[1].PosLon?.ToString(CultureInfo.InvariantCulture) + ",Fastest,True,Car";
            }


            // With a null or empty list, parameters stays empty and the bare GetRouteSummary route
            // is requested.
            HttpResponseMessage response = await APIService.GetHttpClient().GetAsync(App.APIBaseAddress + "/Routing/GetRouteSummary" + parameters);

            return response;

        }
        public async Task<HttpResponseMessage> GetAddress(WgsPositionDto geoPosition)
        {
            // The coordinates form a "lat,lon" path segment in invariant culture, e.g.
            // "/Routing/GetAddress/10.5,20.25".
            var response = await APIService.GetHttpClient().GetAsync(App.APIBaseAddress + "/Routing/GetAddress/" + geoPosition.PosLat?.ToString(CultureInfo.InvariantCulture) + "," + geoPosition.PosLon?.ToString(CultureInfo.InvariantCulture));
            return response;
        }

    }
}
