/*
 * Holds a WGS position with height, speed, heading, satellite, quality, accuracy and reason
 * fields, all defaulting to zero except the time. It can be parsed from JSON with Newtonsoft. The
 * two-argument constructor sets latitude, longitude and the current UTC time.
 */
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations.Schema;

namespace ActDataModels.Models
{
    public record WgsPositionDto
    {
        /// <summary>
        /// Because of these zero defaults, a field missing from the parsed JSON reads as 0 rather
        /// than null; only an explicit JSON null sets it to null.
        /// </summary>
        public double? PosLat { get; set; } = 0;
        public double? PosLon { get; set; } = 0;
        public int? PosHeight { get; set; } = 0;
        public int? PosSpeed { get; set; } = 0;
        public double? PosHeading { get; set; } = 0;
        public int? PosSats { get; set; } = 0;
        public int? PosQuality { get; set; } = 0;
        public int? PosAccuracy { get; set; } = 0;
        public int? PosReason { get; set; } = 0;
        public DateTime? PosTime { get; set; }
        /// <summary>
        /// Keeps the zero defaults and leaves PosTime null; Newtonsoft uses this constructor when
        /// deserializing.
        /// </summary>
        public WgsPositionDto()
        {
        }
        /// <summary>
        /// The arguments come as longitude then latitude, the reverse of the property order;
        /// swapping them places the point somewhere else.
        /// </summary>
        public WgsPositionDto(double longitude, double latitude)
        {
            PosLat = latitude;
            PosLon = longitude;
            PosTime = DateTime.UtcNow;
        }
        /// <summary>
        /// Returns false for null input, malformed JSON and a JSON null.
        /// </summary>
        public static bool TryParse(string json, out WgsPositionDto wgspositions)
        {
            if (json == null)
            {
                wgspositions = null;
                return false;
            }
            // Only JsonException and its subtypes are caught here; any other exception from
            // deserialization still reaches the caller.
            try
            {
                wgspositions = JsonConvert.DeserializeObject<WgsPositionDto>(json);
            }
            catch (JsonException)
            {
                wgspositions = null;
            }
            return wgspositions != null;
        }
    }
}
