/*
 * Removes assets from the library, re-links assets whose source files have moved (one at a time or
 * by scanning chosen folders), and edits an asset's title, tags, classification, trial and issue
 * records and screenshots. Most edits follow the same order: update the item view model, write
 * through _store, refresh metadata, counts or the filter, then raise AssetUpdated. Removal and
 * relinking share ItemsWithSource and RelocateAsync, so every asset with the same source path
 * moves as one group. The folder search runs on a background task; IsLocating guards it, and
 * _locateCts cancels it from StopLocate or Dispose. Manual edits add keys to
 * Extras.ManualOverrides, and ResetToAutoDetectionAsync marks the card in _resetOverrideCardIds
 * while a forced re-intake runs.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroLio.App.Services;
using BraroLio.Core.Library;
using BraroLio.Core.Models;
using BraroLio.Core.Projects;
using Wpf.Ui.Abstractions.Controls;
using Wpf.Ui.Controls;
using Path = System.IO.Path;

namespace BraroLio.App.ViewModels.Pages;

public sealed partial class AssetLibraryViewModel : ObservableObject, INavigationAware, IDisposable
{
    /// <summary>
    /// With more than one item in the multi-selection, a snapshot copy of it goes to the batch path
    /// with missingOnly false. Otherwise the current Selected item goes to the single-item
    /// RemoveAsync.
    /// </summary>
    [RelayCommand]
    private async Task RemoveSelectedAsync()
    {
        if (_multiSelection.Count > 1)
        {
            await RemoveManyAsync((List<AssetItemViewModel>)[.. _multiSelection], false);
            return;
        }
        await RemoveAsync(Selected);
    }

    /// <summary>
    /// Passes every item flagged IsMissing with missingOnly true. This keeps the batch dialog and
    /// its "find in folder" hint even when only one item is missing.
    /// </summary>
    [RelayCommand]
    private async Task RemoveMissingAsync()
        => await RemoveManyAsync([.. _all.Where(a => a.IsMissing)], true);

    /// <summary>把几项从「我的素材」里去掉。硬盘上的素材包原文件不动，以后还能重新拖进来。</summary>
    private async Task RemoveManyAsync(List<AssetItemViewModel> items, bool missingOnly)
    {
        if (items.Count == 0) return;
        // Only a single ordinary removal is handed to RemoveAsync. A single missing item stays on
        // this path so it gets the missing-specific wording.
        if (items.Count == 1 && !missingOnly)
        {
            await RemoveAsync(items[0]);
            return;
        }

        // 先把正在编辑的备注落库，否则下面算出来的统计会漏掉刚写的内容。
        foreach (AssetItemViewModel item in items)
            await item.FlushNoteAsync();

        AssetLibraryStats stats;
        // Reads the stats for these ids on the thread pool. If the read fails, the method returns
        // before any dialog appears, so nothing is deleted.
        try { stats = await Task.Run(() => _store.GetStatsAsync(items.Select(i => i.Id).ToList())); }
        catch (Exception ex)
        {
            ShowStatus(InfoBarSeverity.Error, "读不出我的素材", ex.Message);
            return;
        }

        // Only nonzero counts get a line, and the last two lines are always added. Example: Notes
        // 3, Screenshots 0, Records 12 gives lines for notes and records plus the tags and preview
        // lines.
        List<string> lost = [];
        if (stats.Notes > 0) lost.Add($"• {stats.Notes:N0} 个素材的备注");
        if (stats.Screenshots > 0) lost.Add($"• 你加的 {stats.Screenshots:N0} 张截图");
        if (stats.Records > 0) lost.Add($"• {stats.Records:N0} 条试用和问题记录");
        lost.Add("• 标签、收藏和使用情况（也会从清单里拿掉）");
        lost.Add("• 技艺宝盒保存的预览图");

        int count = items.Count;
        string body =
            (missingOnly
                ? $"会把找不到原文件的 {count:N0} 个素材从“我的素材”里移除。"
                : $"会把选中的 {count:N0} 个素材从“我的素材”里移除。")
            + "\n下面这些会一起删掉，不能找回：\n" + string.Join("\n", lost)
            + (missingOnly
                ? "\n\n如果它们只是挪了位置，或者在没插上的移动硬盘里，可以先点“在文件夹里找回”。"
                : "\n\n素材包本身还在硬盘上原来的位置，不会被删除。以后可以重新拖进来。");

        string title = missingOnly ? "移除找不到原文件的素材？" : $"移除这 {count:N0} 个素材？";
        if (!await _dialogs.ConfirmDangerAsync(title, body, "移除", "我知道移除以后不能撤销")) return;

        // Remembers where the current selection sits in the filtered Assets list so a neighbour
        // can be selected afterwards. IndexOf returns -1 when the item isn't there, and Math.Max
        // turns that into 0.
        int index = Selected is not null ? Math.Max(0, Assets.IndexOf(Selected)) : 0;
        try
        {
            List<string> ids = [.. items.Select(i => i.Id)];
            await Task.Run(() => _store.DeleteManyAsync(ids));
        }
        catch (Exception ex)
        {
            ShowStatus(InfoBarSeverity.Error, "没能全部移除", $"写入本地数据库时出错：{ex.Message}");
            // The store may have removed only some of the ids. So _loaded is cleared and LoadAsync
            // runs again, rather than patching the in-memory list.
            _loaded = false;
            await LoadAsync();
            return;
        }

        // A hash set keeps RemoveAll to one lookup per item. Lists and counts are updated before
        // ApplyFilter, which rebuilds Assets; the new selection is then read from that rebuilt
        // list.
        HashSet<AssetItemViewModel> gone = [.. items];
        _all.RemoveAll(gone.Contains);
        ForgetInLists(items.Select(i => i.Id));
        RefreshCounts();
        ApplyFilter();
        // Example: the selection was at index 5 and Assets now holds 4 items, so Clamp(5, 0, 3)
        // selects index 3, the last item.
        Selected = Assets.Count == 0 ? null : Assets[Math.Clamp(index, 0, Assets.Count - 1)];
        ClearMultiSelectionRequested?.Invoke();
        ShowStatus(InfoBarSeverity.Informational, $"已把 {count:N0} 个素材移出“我的素材”",
            missingOnly ? "以后找到原文件，重新拖进来就行。" : "硬盘上的素材包没有被改动。");
    }

    /// <summary>
    /// Falls back to Selected when no item is passed. siblings holds every item sharing the same
    /// source path, such as several assets from one bundle archive, so they are relinked together.
    /// </summary>
    [RelayCommand]
    private async Task LocateSelectedAsync(AssetItemViewModel? item)
    {
        item ??= Selected;
        if (item is null) return;

        string oldSource = item.SourcePath;
        List<AssetItemViewModel> siblings = ItemsWithSource(oldSource);

        string? picked;
        // A folder source asks for a folder. A file source asks for a file, with a filter built
        // from the old extension: ".zip" gives ".zip 文件|*.zip|所有文件|*.*".
        if (item.SourceWasFolder)
        {
            picked = _dialogs.PickFolders($"素材文件夹“{item.SourceName}”现在在哪？选中这个文件夹").FirstOrDefault();
        }
        else
        {
            string ext = Path.GetExtension(oldSource);
            picked = _dialogs.PickFiles($"“{item.SourceName}”现在放在哪？", $"{ext} 文件|*{ext}|所有文件|*.*", false)
                        .FirstOrDefault();
        }
        if (picked is null) return;
        // The path is normalized before any comparison, so SamePath and the stored paths see it in
        // the same form.
        picked = AssetIntakeService.NormalizePath(picked);

        // Picking the recorded path means the file is back where it was. The missing check is
        // rerun and nothing is rewritten.
        if (SamePath(picked, oldSource))
        {
            await CheckMissingAsync();
            ShowStatus(InfoBarSeverity.Success, "原文件找到了", "它就在原来的位置。");
            return;
        }

        // A non-null reason from BlockReason rejects the location, and the reason text is put into
        // the message.
        string? blocked = SourcePlace.BlockReason(SourcePlace.Classify(picked, null));
        if (blocked is not null)
        {
            ShowStatus(InfoBarSeverity.Warning, "不能用这个位置", $"选的文件{blocked}。");
            return;
        }

        // Another item outside the sibling group already uses this path. Relinking would give two
        // records the same file, so it is refused.
        AssetItemViewModel? clash = _all.FirstOrDefault(a =>
            !siblings.Contains(a) && SamePath(a.SourcePath, picked));
        if (clash is not null)
        {
            ShowStatus(InfoBarSeverity.Warning, "这个文件已经在“我的素材”里了",
                $"它是“{clash.Title}”的原文件。如果两个是同一个素材，把多出来的那个从“我的素材”移除就行。");
            return;
        }

        // 名字对上了，但文件大小不一样：可能是原来那个包更新过、内容有变；
        // 也可能是另一个碰巧同名的素材包。不替你判断，先问一声，让你自己确认用的是不是刚选的这个。
        bool reanalyze = false;
        // The size check runs only for file sources with a positive recorded size. If the new size
        // can't be read it stays 0 and the check is skipped. Example: recorded 120 MB, picked 135
        // MB asks for confirmation, and accepting sets reanalyze.
        if (!item.SourceWasFolder && item.SourceSize > 0)
        {
            long newSize = 0;
            try { newSize = new FileInfo(picked).Length; } catch { /* 读不到就当没变化 */ }
            if (newSize > 0 && newSize != item.SourceSize)
            {
                bool useIt = await _dialogs.ConfirmAsync(
                    "和原来的文件不一样",
                    $"选的“{Path.GetFileName(picked)}”是 {AssetCard.FormatSize(newSize)}，原来的是 {AssetCard.FormatSize(item.SourceSize)}。"
                    + "可能是更新过的版本，也可能是另一个素材包。\n\n"
                    + "确定用它吗？\n\n•  会重新识别一遍，更新包里有什么和预览图\n•  备注、截图和试用记录都保留",
                    "用这个文件", "取消");
                if (!useIt) return;
                reanalyze = true;
            }
        }

        try
        {
            // On a write failure the method stops after the error message. No success message is
            // shown and no re-analysis starts.
            await RelocateAsync(siblings, oldSource, picked);
        }
        catch (Exception ex)
        {
            ShowStatus(InfoBarSeverity.Error, "没能换到新位置", $"写入本地数据库时出错：{ex.Message}");
            return;
        }

        ShowStatus(InfoBarSeverity.Success, "找回来了",
            siblings.Count > 1
                ? $"合集压缩包里的 {siblings.Count} 个素材都接上了，备注、截图和试用记录都在。"
                : "备注、截图和试用记录都在。");

        // Re-intake of the new path is queued with force only after RelocateAsync has pointed the
        // records at it. It starts a new batch if none is running.
        if (reanalyze)
        {
            StartBatchIfIdle();
            Enqueue([picked], force: true);
            await RunQueueAsync();
        }
    }

    // ── 在文件夹里找回「找不到的全部」───────────────────────────────────────
    // 备份移动硬盘、把文件夹改个名字、换台电脑——原文件还在，只是不在记录上那个路径了。
    // 不想一个一个去找，让你给我一个文件夹，我把里面的素材包挨个对上。
    //
    // 先在后台把那些包扫一遍，名字和文件大小都对上的才算「就是它」；
    // 找到的直接接回来，备注、截图和试用记录一个都不丢。
    [RelayCommand]
    private async Task LocateInFolderAsync()
    {
        // Blocks a second search from starting while one is running.
        if (IsLocating) return;

        // Groups are keyed by source path, ignoring case, so a bundle holding several assets is
        // searched for once. Example: one path with 3 assets and one with 1 gives 2 MissingSource
        // entries and need = 4.
        List<IGrouping<string, AssetItemViewModel>> groups =
        [
            .. _all.Where(a => a.IsMissing).GroupBy(a => a.SourcePath, StringComparer.OrdinalIgnoreCase),
        ];
        if (groups.Count == 0)
        {
            ShowStatus(InfoBarSeverity.Success, "所有素材的原文件都找得到", "");
            return;
        }

        IReadOnlyList<string> folders = _dialogs.PickFolders("选一个文件夹，在里面找回素材包（里面的子文件夹也会找）");
        if (folders.Count == 0) return;

        List<MissingSource> missing = [.. groups.Select(ToMissing)];
        int need = groups.Sum(g => g.Count());

        IsLocating = true;
        LocateHeadline = $"正在找 {need} 个素材的原文件…";
        LocateDetail = folders[0];
        // The token source is stored in _locateCts so StopLocate and Dispose can cancel it. The
        // local reference is the one disposed below.
        CancellationTokenSource cts = _locateCts = new();

        RelocateSearchResult result;
        try
        {
            // Progress<T> posts reports to the context it was created on, so LocateDetail changes
            // on the UI thread. Reports that arrive after IsLocating is cleared are ignored.
            Progress<string> progress = new(folder => { if (IsLocating) LocateDetail = folder; });
            result = await Task.Run(() =>
                AssetRelocation.FindInFolders(missing, folders, progress, cts.Token));
        }
        catch (Exception ex)
        {
            IsLocating = false;
            _locateCts = null;
            cts.Dispose();
            ShowStatus(InfoBarSeverity.Error, "没能找回", ex.Message);
            return;
        }

        int relinked = 0;
        // Each found pair is checked again on the UI thread before it is applied. A path already
        // used by an asset that isn't missing, or one that BlockReason rejects, is skipped.
        foreach ((string oldSource, string newSource) in result.Found)
        {
            // 和单个「指定位置」一样：弄不清的位置和已经在库里的文件不能换上去。
            bool taken = _all.Any(a => !a.IsMissing && SamePath(a.SourcePath, newSource));
            // As in the single locate, places that block a source (temporary, online-only) are skipped.
            bool usable = SourcePlace.BlockReason(SourcePlace.Classify(newSource, null)) is null;
            if (taken || !usable) continue;

            // relinked counts items, not paths, so a bundle with three assets adds 3.
            List<AssetItemViewModel> items = ItemsWithSource(oldSource);
            try
            {
                await RelocateAsync(items, oldSource, newSource);
                relinked += items.Count;
            }
            catch
            {
                // 一个包写入失败不该把其他的一起回滚掉。
            }
        }

        // Locate state is reset here too, because the try above only covered the search itself.
        IsLocating = false;
        _locateCts = null;
        cts.Dispose();

        // Counted after relinking. The three messages cover nothing relinked, some still missing,
        // and all found. The stopped prefix appears only when the result's Stopped flag is set.
        int stillMissing = _all.Count(a => a.IsMissing);
        string stopped = result.Stopped ? "已停止。" : "";

        if (relinked == 0)
        {
            ShowStatus(InfoBarSeverity.Warning,
                result.Stopped ? "已停止，还没有找到" : "没有找到",
                (folders.Count == 1 ? $"“{folders[0]}”" : "选的文件夹") + "里没有名字和大小对得上的素材包。"
                + "可能放在别的地方，或者已经删掉了。");
        }
        else if (stillMissing > 0)
        {
            ShowStatus(InfoBarSeverity.Warning, $"{stopped}找回了 {relinked} 个素材，还有 {stillMissing} 个没找到",
                "找回的备注、截图和试用记录都在。没找到的可能在别的文件夹里，或者已经删掉了，不要了可以移除。");
        }
        else
        {
            ShowStatus(InfoBarSeverity.Success, $"找回了 {relinked} 个素材", "原来的备注、截图和试用记录都在。");
        }
    }

    /// <summary>
    /// Only signals the token. The search ends when FindInFolders observes it, and clean-up happens
    /// in LocateInFolderAsync.
    /// </summary>
    [RelayCommand]
    private void StopLocate() => _locateCts?.Cancel();

    public bool HasActiveList => ActiveList is not null;

    public bool IsListFilter => Filter == AssetFilter.List;

    public string ListChipText => ActiveList?.Name ?? "清单";

    public string ListChipCount => ActiveList is not null ? ActiveList.Count.ToString("N0") : "";

    public bool HasSelectedLists => SelectedLists.Count > 0;

    public bool HasLists => Lists.Count > 0;

    public string RemoveFromActiveListText =>
        ActiveList is not null ? $"从“{ActiveList.Name}”里拿掉" : "";

    /// <summary>
    /// Matches the active list's project id against ProjectChoices. The result is null when the
    /// list has no project or the id isn't among the loaded choices.
    /// </summary>
    public GameProject? ActiveListProject => ActiveList?.Model.ProjectId is { } id ? ProjectChoices.FirstOrDefault(p => p.Id == id) : null;
    public bool HasActiveListProject => ActiveListProject is not null;

    public string ActiveListProjectBadge => ActiveListProject is { } p ? ProjectItemViewModel.BadgeFor(p) : "";
    public string ActiveListProjectEngine => ActiveListProject is { } p ? ProjectItemViewModel.ChipTextFor(p) : "";

    /// <summary>
    /// A failed project read leaves an empty choice list instead of throwing. The compat project
    /// restore and list-project notification run in both cases.
    /// </summary>
    private async Task LoadProjectsAsync()
    {
        try
        {
            System.Collections.Generic.IReadOnlyList<GameProject> projects = await Task.Run(() => _projects.GetAllAsync());
            ProjectChoices = ProjectPickerModel.Sort(projects);
        }
        catch
        {
            ProjectChoices = [];
        }
        RestoreCompatProject();
        NotifyListProject();
    }

    [RelayCommand]
    private void StartEditTitle()
    {
        // Copies the current title into the edit buffer, so cancelling leaves the item untouched.
        if (Selected is null) return;
        EditTitleText = Selected.Title;
        IsEditingTitle = true;
    }

    [RelayCommand]
    private async Task SaveTitleAsync()
    {
        AssetItemViewModel? item = Selected;
        // The editor closes first, whatever happens next. Blank text or a trimmed title equal to
        // the current one returns without any write.
        IsEditingTitle = false;
        if (item is null || string.IsNullOrWhiteSpace(EditTitleText) || EditTitleText.Trim() == item.Title) return;

        item.Title = EditTitleText.Trim();
        item.Card.Title = item.Title;
        // Adds "title" to the manual overrides, so that key is marked as a manual change.
        item.Extras.ManualOverrides.Add("title");
        await SaveInfoAsync(item);
        await SaveManualOverridesSafeAsync(item);
        item.RefreshMetadata();
        // The filter is reapplied only when sorting by name, since only then can the new title
        // change the order.
        if (SelectedSort == "按名称") ApplyFilter();
        AssetUpdated?.Invoke(item);
    }

    [RelayCommand]
    private void CancelEditTitle() => IsEditingTitle = false;

    // ── 标签：加 / 去 ──────────────────────────────────

    [RelayCommand]
    private void StartAddTag()
    {
        NewTagText = "";
        IsAddingTag = true;
    }

    [RelayCommand]
    private async Task AddTagAsync()
    {
        AssetItemViewModel? item = Selected;
        string text = NewTagText;
        NewTagText = "";
        if (item is null) { IsAddingTag = false; return; }

        bool changed = false;
        // 一次可以输入多个，用逗号、顿号、分号隔开，都按标签加。
        foreach (string tag in text.Split(new[] { ',', '，', '、', ';', '；' },
                     StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            changed |= item.AddTag(tag);

        // Writes happen only when at least one AddTag call returned true.
        if (changed)
        {
            item.Extras.ManualOverrides.Add("tags");
            await SaveInfoAsync(item);
            await SaveManualOverridesSafeAsync(item);
            item.RefreshMetadata();
            AssetUpdated?.Invoke(item);
        }
        // After a non-empty entry the box stays open for more tags; submitting blank text closes
        // it.
        if (string.IsNullOrWhiteSpace(text)) IsAddingTag = false;
    }

    [RelayCommand]
    private void CancelAddTag()
    {
        NewTagText = "";
        IsAddingTag = false;
    }

    /// <summary>点标签上那个小 ×：从这一个素材身上摘下来，不影响别的素材。</summary>
    [RelayCommand]
    private async Task RemoveTagAsync(string? tag)
    {
        AssetItemViewModel? item = Selected;
        // Returns without writing when there is no item or tag, or when RemoveTag reports no
        // change.
        if (item is null || tag is null || !item.RemoveTag(tag)) return;
        item.Extras.ManualOverrides.Add("tags");
        await SaveInfoAsync(item);
        await SaveManualOverridesSafeAsync(item);
        item.RefreshMetadata();
        AssetUpdated?.Invoke(item);
    }

    /// <summary>
    /// Sets CardId to the item id before saving the extras. Any exception is swallowed, so a failed
    /// extras write never interrupts the edit that called it.
    /// </summary>
    private async Task SaveManualOverridesSafeAsync(AssetItemViewModel item)
    {
        try
        {
            item.Extras.CardId = item.Id;
            await _store.SaveExtrasAsync(item.Extras);
        }
        catch { }
    }

    // ── 分类和素材类型 ────────────────────────────────────

    /// <summary>「标记为…」表单点完确认：把名称、素材类型、软件类型、软件版本和渲染管线一次写回，
    /// 改过的字段记为手动修改。</summary>
    public async Task<bool> SaveMetadataClassificationAsync(AssetItemViewModel item, string title,
        string? assetType, string softwareType, string softwareVersion, string? renderPipeline, IReadOnlyCollection<string> editedKeys)
    {
        string newTitle = title.Trim();
        if (newTitle.Length == 0)
        {
            ShowStatus(InfoBarSeverity.Warning, "名称不能为空", "请输入素材名称后再保存。");
            return false;
        }
        string newType = string.IsNullOrWhiteSpace(assetType) ? "不确定" : assetType.Trim();
        string newSoftware = string.IsNullOrWhiteSpace(softwareType) ? "Other" : softwareType.Trim();
        string newVersion = softwareVersion.Trim();

        // A pipeline is kept only when the software is "Unity"; any other software sets it to
        // null.
        string? newPipeline = newSoftware == "Unity" ? RenderPipelineCodes.Normalize(renderPipeline) : null;

        item.Card.Title = newTitle;
        item.Card.AssetType = newType;
        item.Card.SoftwareType = newSoftware;
        item.Card.SoftwareVersion = newVersion;
        item.Extras.RenderPipeline = newPipeline;
        // PipelineSource becomes Manual only when "render_pipeline" is among the edited keys,
        // compared ignoring case.
        if (editedKeys.Contains("render_pipeline", StringComparer.OrdinalIgnoreCase))
            item.Extras.PipelineSource = PipelineSource.Manual;
        foreach (string key in editedKeys)
            item.Extras.ManualOverrides.Add(key);

        try
        {
            await _store.UpdateMetadataAsync(item.Card, item.Extras);
        }
        catch (Exception ex)
        {
            ShowStatus(InfoBarSeverity.Error, "分类和属性没有保存", $"写入本地数据库时出错：{ex.Message}");
            return false;
        }

        item.RefreshMetadata();      // 名字、芯片文字都跟着落进来
        RefreshCompat(item);
        RefreshCounts();
        ApplyFilter();
        // Reassigned after ApplyFilter has rebuilt the visible list.
        Selected = item;           // 重新筛选之后把选中项复原
        AssetUpdated?.Invoke(item);
        return true;
    }

    /// <summary>去掉手动修改，按原文件重新识别一遍，恢复自动结果。</summary>
    public async Task ResetToAutoDetectionAsync(AssetItemViewModel item)
    {
        string sourcePath = item.RevealPath;
        if (!File.Exists(sourcePath) && !Directory.Exists(sourcePath))
        {
            item.IsMissing = true;
            RefreshCounts();
            ShowStatus(InfoBarSeverity.Warning, "找不到原文件了", "现在找不到原文件，没法重新识别来恢复自动结果。找回原文件后再试。");
            return;
        }

        // The card id stays in _resetOverrideCardIds only while the forced re-intake runs. The
        // finally block removes it even if the run throws.
        _resetOverrideCardIds.Add(item.Id);
        try
        {
            // 空闲时另起一批；已经在跑就排到队尾。
            StartBatchIfIdle();
            Enqueue([sourcePath], force: true);
            await RunQueueAsync();
        }
        finally
        {
            _resetOverrideCardIds.Remove(item.Id);
        }
    }

    // ── 试用 / 问题记录 ──────────────────────────────────

    [RelayCommand]
    private void StartAddRecord()
    {
        AssetItemViewModel? item = Selected;
        if (item is null) return;
        // The engine defaults to "UnrealEngine" only when the card says so, otherwise "Unity". A
        // version beginning with '{' is not copied into the box.
        NewRecordEngine = item.Card.SoftwareType == "UnrealEngine" ? "UnrealEngine" : "Unity";
        NewRecordVersion = item.Card.SoftwareVersion?.StartsWith('{') == true ? "" : (item.Card.SoftwareVersion ?? "");
        NewRecordResult = "正常";
        NewRecordProblem = "";
        NewRecordSolution = "";
        IsAddingRecord = true;
    }

    [RelayCommand]
    private void CancelAddRecord() => IsAddingRecord = false;

    [RelayCommand]
    private async Task SaveRecordAsync()
    {
        AssetItemViewModel? item = Selected;
        if (item is null) return;

        // Stamped with local time. The record is added to the front of Records and VersionTests
        // only after the store save succeeds.
        VersionTest test = new()
        {
            AssetCardId = item.Id,
            SoftwareType = NewRecordEngine,
            SoftwareVersion = NewRecordVersion.Trim(),
            Status = NewRecordResult,
            ProblemDescription = NewRecordProblem.Trim(),
            Solution = NewRecordSolution.Trim(),
            CreatedAt = DateTime.Now,
        };
        try { await _store.SaveVersionTestAsync(test); }
        catch (Exception ex)
        {
            ShowStatus(InfoBarSeverity.Error, "试用记录没有保存", ex.Message);
            return;
        }

        item.Records.Insert(0, AssetRecordViewModel.From(test));
        item.NotifyRecordsChanged();
        item.VersionTests.Insert(0, test);
        OnVersionTestsChanged(item);
        IsAddingRecord = false;
    }

    [RelayCommand]
    private async Task DeleteRecordAsync(AssetRecordViewModel? record)
    {
        AssetItemViewModel? item = Selected;
        if (item is null || record is null) return;
        if (!await _dialogs.ConfirmAsync("删除记录", $"删除“{record.Heading}”这条记录吗？删除后不能恢复。", "删除", "取消")) return;

        // Issues and version tests are deleted through different store calls. Only tests are also
        // removed from VersionTests, and OnVersionTestsChanged runs only if one was actually
        // removed.
        if (record.IsIssue) await _store.DeleteIssueAsync(record.Id);
        else await _store.DeleteVersionTestAsync(record.Id);

        item.Records.Remove(record);
        item.NotifyRecordsChanged();
        if (!record.IsIssue && item.VersionTests.RemoveAll(t => t.Id == record.Id) > 0) OnVersionTestsChanged(item);
    }

    [RelayCommand]
    private async Task ToggleIssueResolvedAsync(AssetRecordViewModel? record)
    {
        // Only records with an Issue can be toggled. After the store write, both the issue model
        // and the row view model get the new value.
        if (record?.Issue is null) return;
        bool resolved = !record.IsResolved;
        await _store.SetIssueResolvedAsync(record.Id, resolved);
        record.Issue.IsResolved = resolved;
        record.IsResolved = resolved;
    }

    // ── 截图 ──────────────────────────────────────────

    [RelayCommand]
    private async Task AddScreenshotAsync()
    {
        AssetItemViewModel? item = Selected;
        if (item is null) return;
        IReadOnlyList<string> files = _dialogs.PickFiles("选择截图（可以多选）", ScreenshotFilter, multiselect: true);
        if (files.Count > 0) await AddScreenshotFilesAsync(item, files);
    }

    /// <summary>
    /// Requires both a listed extension and an existing file.
    /// </summary>
    public static bool IsScreenshotFile(string path) =>
        ScreenshotExtensions.Contains(Path.GetExtension(path)) && File.Exists(path);

    public async Task AddScreenshotFilesAsync(IReadOnlyList<string> files)
    {
        if (Selected is { } item) await AddScreenshotFilesAsync(item, files);
    }

    /// <summary>
    /// Adds files one at a time. A failure stops the rest but keeps the ones already added, and the
    /// count appears in the error title. Example: the third of five files fails, giving "加上了 2 张".
    /// </summary>
    private async Task AddScreenshotFilesAsync(AssetItemViewModel item, IReadOnlyList<string> files)
    {
        int added = 0;
        try
        {
            foreach (string file in files)
            {
                AssetImage image = await _store.AddScreenshotAsync(item.Id, file);
                item.Entry.Images.Add(image);
                added++;
            }
        }
        catch (Exception ex)
        {
            ShowStatus(InfoBarSeverity.Error, added == 0 ? "截图没有加上" : $"加上了 {added} 张，后面的没有加上", ex.Message);
        }
        if (added == 0) return;
        // Rebuilds the item from its entry, then selects the last gallery image.
        item.Replace(item.Entry);
        item.SelectedImage = item.Gallery.LastOrDefault();
    }

    [RelayCommand]
    private async Task DeleteScreenshotAsync(GalleryImage? image)
    {
        AssetItemViewModel? item = Selected;
        if (item is null || image is null) return;
        // The position is remembered so a neighbouring image can be selected after removal.
        int index = item.Gallery.IndexOf(image);

        bool confirmed = image.IsUserScreenshot
            ? await _dialogs.ConfirmAsync("删除截图", "删除这张截图吗？\n\n只删技艺宝盒里保存的这一份，你电脑上的原图不受影响。", "删除", "取消")
            : await _dialogs.ConfirmAsync("不显示这张预览图",
                "以后不再显示这张预览图吗？\n\n• 适合去掉包里的说明图、广告图这类看不出素材内容的图。\n• 素材包本身不会改动；以后重新识别，这张图也不会再加回来。",
                "不显示", "取消");
        if (!confirmed) return;

        try
        {
            // User screenshots are deleted from the store. Other preview images are hidden through
            // the item's extras instead.
            if (image.IsUserScreenshot) await _store.DeleteScreenshotAsync(image.Source);
            else await _store.HidePreviewAsync(image.Source, item.Extras);
        }
        catch (Exception ex)
        {
            ShowStatus(InfoBarSeverity.Error, "没能去掉这张图", ex.Message);
            return;
        }

        item.Entry.Images.RemoveAll(i => i.Id == image.Source.Id);
        item.Replace(item.Entry);
        if (item.Gallery.Count > 0) item.SelectedImage = item.Gallery[Math.Clamp(index, 0, item.Gallery.Count - 1)];
    }

    // ── 提示条 ──────────────────────────────────

    [RelayCommand]
    private void CloseStatus()
    {
        _statusTimer.Stop();
        IsStatusOpen = false;
    }

    /// <summary>
    /// Stops the status timer and stores the fields, but keeps the in-page bar closed. The message
    /// is shown through AppNotification.
    /// </summary>
    private void ShowStatus(InfoBarSeverity severity, string title, string message)
    {
        _statusTimer.Stop();
        StatusSeverity = severity;
        StatusTitle = title;
        StatusMessage = message;
        IsStatusOpen = false;
        AppNotification.ShowStatus(severity, title, message);
    }

    /// <summary>
    /// Cancels all four token sources but does not dispose them.
    /// </summary>
    public void Dispose()
    {
        _intakeCts?.Cancel();
        _searchCts?.Cancel();
        _locateCts?.Cancel();
        _missingCts?.Cancel();
    }

}
