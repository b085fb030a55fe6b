using BraroLio.Core.Projects;

namespace BraroLio.Core.ErrorDoctor;

public sealed class LogLocatorOptions
{
    public string? UnityEditorLogDir { get; init; }
    public InstalledEditors? EditorsOverride { get; init; }
    // Read at most this many bytes from the head / tail.
    public int HeadBytesLimit { get; init; } = 65536;
    /// <summary>
    /// 8L keeps the product a long: 8 * 1024 * 1024 = 8,388,608 bytes, against 65,536 for the head.
    /// </summary>
    public long TailBytesLimit { get; init; } = 8L * 1024 * 1024;
    public int MaxUnrecognizedErrors { get; init; } = 25;
    public int MaxRules { get; init; } = 15;
}
