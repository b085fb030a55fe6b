namespace BraroLio.Core.Import;

/// <summary>
/// .unitypackage 里的一项（文件或文件夹）和它在项目里的情况。
/// </summary>
public sealed record UnityPackageEntry(string Guid, string Path, bool IsFolder, long Size)
{
    public PackageEntryStatus Status { get; init; }

    /// <summary>项目里同一 GUID 的那一份在哪（项目相对路径）；项目里没有这个 GUID 时是 null。</summary>
    public string? ProjectPath { get; init; }

    /// <summary>导入会把项目里现有的一份换成包里的内容。</summary>
    public bool OverwritesProjectFile => Status is PackageEntryStatus.Changed or PackageEntryStatus.MovedChanged;
}
