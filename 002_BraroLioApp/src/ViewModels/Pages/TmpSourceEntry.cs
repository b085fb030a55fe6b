/*
 * Wraps one pending tmp-area source path, deriving a display name and a file/folder label once in
 * the constructor.
 */
using System.IO;

namespace BraroLio.App.ViewModels.Pages;

/// <summary>
/// 临时区「添加待入库文件」列表中的一项：展示名 + 磁盘绝对路径。
/// </summary>
public sealed class TmpSourceEntry
{
    /// <param name="fullPath">绝对路径。</param>
    /// <param name="isDirectory">为 true 时显示为「文件夹」，否则「文件」。</param>
    public TmpSourceEntry(string fullPath, bool isDirectory)
    {
        FullPath = fullPath;
        IsDirectory = isDirectory;
        // Trailing separators are trimmed first, so "C:\data\" yields the name "data" instead of
        // an empty string.
        var t = fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        Name = Path.GetFileName(t);
        // When no final segment remains, such as for a drive root, the trimmed path itself becomes
        // the name.
        if (string.IsNullOrEmpty(Name)) Name = t;
        KindLabel = isDirectory ? "文件夹" : "文件";
    }

    public string FullPath { get; }
    public bool IsDirectory { get; }
    public string Name { get; }
    public string KindLabel { get; }
}
