/*
 * Adds an organization link to configuration entries and defines the key names used to look them
 * up. The keys are poll intervals, the location-sending interval, error-message display and a map
 * subscription key.
 */
namespace ActDataModels.Models;

public class Config : ConfigDto
{
    /// <summary>
    /// Each constant's value is the same text as its own name, so a lookup by the constant matches
    /// a stored key written with exactly this spelling and case.
    /// </summary>
    public const string MauiAppPollIntervalInSeconds = "MauiAppPollIntervalInSeconds";
    public const string MauiAppUnitLocationSendingIntervalInSeconds = "MauiAppUnitLocationSendingIntervalInSeconds";
    public const string MauiAppShowErrorMessages = "MauiAppShowErrorMessages";
    public const string AzureMapSubscriptionKey = "AzureMapSubscriptionKey";
    public const string situationPollIntervalInSeconds = "situationPollIntervalInSeconds";
    public const string stationPollIntervalInSeconds = "stationPollIntervalInSeconds";

    public virtual Organization Organization { get; }
}
