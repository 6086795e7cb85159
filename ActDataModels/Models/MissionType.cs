/*
 * Lists four mission kinds, numbered explicitly from 0 to 3.
 */
namespace ActDataModels.Models
{
    public enum MissionType
    {
        ProCreated = 0,
        ProReceived = 1,
        ActOwnMission = 2,
        ActOwnMissionCritical = 3
    }
}
