/*
 * Names the app a survey question came from. Office is 0 and Station is 1, which is the reverse of
 * GdprApp.
 */
namespace ActDataModels.Models
{
    public enum CreationApp
    {
        Office = 0,
        Station = 1
    }
}
