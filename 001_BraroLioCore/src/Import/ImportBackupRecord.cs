/*
 * Settable record of one backup, meant to round-trip through JSON. Every list and most strings
 * start out non-null, so only ListName, FilesFolder and RestoredAt begin as null.
 */
namespace BraroLio.Core.Import;

/// <summary>
/// 一次改动项目之前留下的备份登记（导入、修复材质、切换管线、报错医生……），
/// 以 JSON 存在备份目录的 import.json 里。路径都是项目相对路径，用 <c>/</c> 分隔。
/// </summary>
public sealed class ImportBackupRecord
{
    /// <summary>备份目录名，在备份根目录下唯一。</summary>
    public string Id { get; set; } = "";

    /// <summary>种类，见 <see cref="ImportBackupKinds"/>；老记录没有这一项，按导入算。</summary>
    public string Kind { get; set; } = ImportBackupKinds.Import;

    /// <summary>"unity" 或 "unreal"。</summary>
    public string Engine { get; set; } = "unity";

    public DateTime CreatedAt { get; set; }

    public DateTime? RestoredAt { get; set; }

    /// <summary>
    /// A record counts as restored as soon as RestoredAt holds any value.
    /// </summary>
    public bool IsRestored => RestoredAt is not null;

    /// <summary>一次导入了好几个包（从清单批量导入）。</summary>
    public bool IsBatch => PackageTitles.Count > 0;

    public string ProjectId { get; set; } = "";

    public string ProjectName { get; set; } = "";

    public string ProjectPath { get; set; } = "";

    public string PackagePath { get; set; } = "";

    /// <summary>
    /// This list sits next to the single PackagePath. IsBatch looks only at PackageTitles, never at
    /// this list.
    /// </summary>
    public List<string> PackagePaths { get; set; } = [];

    public string PackageTitle { get; set; } = "";

    public List<string> PackageTitles { get; set; } = [];

    /// <summary>批量导入时的清单名。</summary>
    public string? ListName { get; set; }

    /// <summary>这份备份的目录（读登记时按实际位置重设）。</summary>
    public string Folder { get; set; } = "";

    /// <summary>备份文件所在目录；空时是 <see cref="Folder"/> 底下的 files。</summary>
    public string? FilesFolder { get; set; }

    /// <summary>文件是挪进 <see cref="FilesFolder"/> 的，还原时挪回去。</summary>
    public bool MovedFiles { get; set; }

    /// <summary>
    /// Project-relative paths saved before the change. When MovedFiles is set they were moved into
    /// the files folder, not copied.
    /// </summary>
    public List<string> BackedUpFiles { get; set; } = [];

    /// <summary>已经放回项目的备份文件。</summary>
    public List<string> PutBackFiles { get; set; } = [];

    public List<string> CreatedFolders { get; set; } = [];

    /// <summary>导入前项目里没有的路径。</summary>
    public List<string> FreshPaths { get; set; } = [];

    /// <summary>
    /// PackageTitles and PackagePaths are separate lists; only the titles decide IsBatch.
    /// </summary>
    public List<string> NewPaths { get; set; } = [];

    /// <summary>
    /// GUIDs that arrived with the change, kept beside NewPaths as plain strings.
    /// </summary>
    public List<string> NewGuids { get; set; } = [];

    /// <summary>
    /// BackupBytes is a plain number on the record and is not worked out from BackedUpFiles here.
    /// </summary>
    public long BackupBytes { get; set; }

    /// <summary>选了不备份而被覆盖的文件数。</summary>
    public int NotBackedUpCount { get; set; }
}
