/*
 * Turns a byte count into a short readable size, dividing by 1024 up to TB; for example 1536 gives
 * "1.5 KB" and 150000 gives "146 KB".
 */
namespace BraroLio.Core.Cleanup;

/// <summary>字节数的人话表达。</summary>
public static class ByteSize
{
    public static string Format(long bytes)
    {
        // Negative counts show as "0 B".
        if (bytes < 1024) return $"{Math.Max(bytes, 0)} B";
        string[] units = ["KB", "MB", "GB", "TB"];
        double value = bytes;
        int unit = -1;
        while (value >= 1024 && unit < units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        return value >= 100 ? $"{value:0} {units[unit]}" : $"{value:0.0} {units[unit]}";
    }
}
