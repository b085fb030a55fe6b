/*
 * Describes one path inside a package, with its byte size and a directory flag.
 */
namespace BraroLio.Core.Models;

public sealed class PackageFileEntry
{
    public string RelativePath { get; set; } = "";
    public long Size { get; set; }
    public bool IsDirectory { get; set; }
}
