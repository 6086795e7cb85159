/*
 * Station is 0 and Office is 1, which is the reverse of CreationApp's numbering, so don't cast
 * between the two enums.
 */
namespace ActDataModels.Models
{
    public enum GdprApp
    {
        Station = 0,
        Office = 1
    }
}
