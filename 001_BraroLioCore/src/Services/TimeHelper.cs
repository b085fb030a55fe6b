namespace BraroLio.Core.Services;

/// <summary>Shows stored times in Beijing time (UTC+8), whatever the machine's zone.</summary>
public static class TimeHelper
{
    private static readonly TimeSpan BeijingOffset = TimeSpan.FromHours(8);

    /// <summary>
    /// Local and unspecified times are taken as this machine's local time; UTC stays UTC. The
    /// default value formats as an empty string.
    /// </summary>
    public static string FormatBeijingTime(DateTime value, string format)
    {
        if (value == default)
        {
            return "";
        }

        var utc = value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime();
        return new DateTimeOffset(utc).ToOffset(BeijingOffset).ToString(format);
    }
}
