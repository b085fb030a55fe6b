/*
 * Flattens a folder status into a row: name, path, missing flag and the number of new entries.
 */
using BraroLio.App.Services;

namespace BraroLio.App.ViewModels.Pages;

/// <summary>「监视文件夹」弹出框里的一行。</summary>
public sealed record WatchedFolderRow(string Name, string Path, bool IsMissing, int NewCount)
{
    public WatchedFolderRow(WatchedFolderStatus status)
        : this(status.Name, status.Path, status.Missing, status.New.Count)
    {
    }
}
