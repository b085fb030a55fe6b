/*
 * Builds the folder roots that SourcePlace.Classify tests paths against: a list of temporary
 * folders, plus the Downloads and Desktop folders. Default is built once, on first use of the
 * type, and reused after that. Downloads comes from the shell's known-folder lookup and falls back
 * to the Downloads folder under the user profile.
 */
using System.Runtime.InteropServices;

namespace BraroLio.Core.Library;

public sealed record SourcePlaceRoots(
    IReadOnlyList<string> Temporary,
    string Downloads,
    string Desktop)
{
    static readonly Guid DownloadsFolderId = new("374DE290-123F-4565-9164-39C4925E467B");

    public static SourcePlaceRoots Default { get; } = Current();

    static SourcePlaceRoots Current()
    {
        // Blank or unset values are skipped. The same folder may appear more than once, which does
        // no harm because Classify only asks whether any root matches.
        var temp = new List<string>();
        Add(Path.GetTempPath(), ref temp);
        Add(Environment.GetEnvironmentVariable("TEMP"), ref temp);
        Add(Environment.GetEnvironmentVariable("TMP"), ref temp);
        Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp"), ref temp);
        Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp"), ref temp);

        return new SourcePlaceRoots(temp, DownloadsPath(), Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
    }

    // SHGetKnownFolderPath — the same path Explorer opens for Downloads, which
    // a user can relocate. There is no .NET API for this.
    static string DownloadsPath()
    {
        try
        {
            // A zero return means success. The pointer then holds a string allocated by the shell,
            // and FreeCoTaskMem releases it even if copying it fails.
            if (SHGetKnownFolderPath(DownloadsFolderId, 0, IntPtr.Zero, out var ptr) == 0)
            {
                try { return Marshal.PtrToStringUni(ptr) ?? ""; }
                finally { Marshal.FreeCoTaskMem(ptr); }
            }
        }
        catch { }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHGetKnownFolderPath(
        [MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr ppszPath);

    static void Add(string? path, ref List<string> into)
    {
        if (!string.IsNullOrWhiteSpace(path)) into.Add(path);
    }
}
