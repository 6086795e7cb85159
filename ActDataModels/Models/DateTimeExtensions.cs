/*
 * Normalizes DateTime values so that their Kind is Utc. The model setters and getters use it so
 * stored times compare and serialize as UTC.
 */
namespace ActDataModels.Models;

public static class DateTimeExtensions
{
    public static DateTime ToKindUtc(this DateTime value)
    {
        return KindUtc(value);
    }

    public static DateTime? ToKindUtc(this DateTime? value)
    {
        return KindUtc(value);
    }

    /// <summary>
    /// An Unspecified value is only relabeled, with its clock value unchanged: 12:00 Unspecified
    /// becomes 12:00 UTC. A Local value is shifted by the local offset, so 12:00 Local at UTC+2
    /// becomes 10:00 UTC. A Utc value is returned as is.
    /// </summary>
    public static DateTime KindUtc(DateTime value)
    {
        if (value.Kind == DateTimeKind.Unspecified)
        {
            return DateTime.SpecifyKind(value, DateTimeKind.Utc);
        }
        if (value.Kind == DateTimeKind.Local)
        {
            return value.ToUniversalTime();
        }
        return value;
    }

    /// <summary>
    /// Null passes through as null; any other value goes to the non-nullable overload.
    /// </summary>
    public static DateTime? KindUtc(DateTime? value)
    {
        if (value == null)
        {
            return value;
        }
        return KindUtc(value.Value);
    }
}
