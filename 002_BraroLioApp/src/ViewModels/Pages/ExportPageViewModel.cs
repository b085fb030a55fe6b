/*
 * Wraps an import backup record as a bindable list row and describes entries for the library link
 * list box. The row copies the restored flag from the record once and then tracks it on its own.
 * Its title, tool tip, time and missing-backup texts are recomputed from the record each time they
 * are read.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BraroLio.Core.Import;
using BraroLio.App.Services;

namespace BraroLio.App.ViewModels.Pages;

/// <summary>
/// 导入备份记录的一行。还没还原的才能点还原。
/// </summary>
public sealed partial class ImportRecordItem : ObservableObject
{
    /// <param name="missingBackups">备份没了几个（不传就不把行标成“备份不见了”）</param>
    public ImportRecordItem(ImportBackupRecord record, int missingBackups = 0)
    {
        Record = record;
        MissingBackups = missingBackups;
        _isRestored = record.IsRestored;
    }

    public ImportBackupRecord Record { get; }

    /// <summary>缺了几个备份</summary>
    public int MissingBackups { get; }

    /// <summary>
    /// Setting IsRestored also raises change notifications for CanRestore and HasMissingBackups, so
    /// bindings to those two refresh with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRestore), nameof(HasMissingBackups))]
    private bool _isRestored;

    /// <summary>
    /// 有备份不见了，而且这条还没还原
    /// </summary>
    public bool HasMissingBackups => MissingBackups > 0 && !IsRestored;

    /// <summary>
    /// With 5 backed-up files, 2 missing gives the count text. 5 missing, or a record with no
    /// backed-up files, falls through to the all-missing text.
    /// </summary>
    public string MissingText => MissingBackups < Record.BackedUpFiles.Count
                                     ? $"{MissingBackups} 个文件的备份不见了"
                                     : "备份不见了，只能移除新增的文件";

    public string MissingToolTip => ImportRestoreFlow.MissingReason(Record);

    /// <summary>包的标题；老记录没有，就拿包的文件名当主标题</summary>
    public string Title => !string.IsNullOrWhiteSpace(Record.PackageTitle)
        ? Record.PackageTitle
        : Path.GetFileNameWithoutExtension(Record.PackagePath);

    /// <summary>整批的话悬停出来是全部包名，否则是包的路径</summary>
    public string DetailToolTip => Record.IsBatch
        ? string.Join(Environment.NewLine, Record.PackageTitles)
        : Record.PackagePath;

    /// <summary>几月几号几点的导入，后面带着备了几个文件</summary>
    public string WhenText => $"{Record.CreatedAt:M 月 d 日 HH:mm} 导入"
                              + (Record.BackedUpFiles.Count > 0 ? $"，备份了 {Record.BackedUpFiles.Count} 个文件" : "");

    public bool CanRestore => !IsRestored;
}

/// <summary>
/// 素材库联动列表框的一项：名字和数量在列表框里看。
/// </summary>
public sealed record LinkedListItem(string Id, string Name, int Count)
{
    /// <summary>
    /// N0 adds culture group separators and no decimals, so 12345 shows as 12,345 under en-US.
    /// </summary>
    public string CountText => $"{Count:N0} 个素材";

    public override string ToString() => $"{Name}，{CountText}";
}
