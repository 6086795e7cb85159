/*
 * Gathers string constants that name images and icons, so other code can refer to each one through
 * a single shared constant instead of repeating the literal.
 */
namespace QualaRen.Models
{
    public static class Icons
    {
        public const string PRIBENIA_logo = "pribenia_logo.png";
        public const string BrandImageVehicles = "brandimage327936270_small.jpg";
        /// <summary>
        /// Unlike the two entries above, this value and those below carry no file extension.
        /// </summary>
        public const string Alarmbell = "alarmbell24";
        public const string Check = "check";
        public const string Hourglass = "hourglass";
        public const string RemoveCircle = "remove_circle_outline";
        public const string Survey = "survey";
        public const string Auto = "auto";
        public const string Settings = "ic_settings_24px";
        public const string UserProfile = "ic_person_24px";
    }
}
