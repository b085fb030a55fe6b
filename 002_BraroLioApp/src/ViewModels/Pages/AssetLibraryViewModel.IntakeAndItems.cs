/*
 * Runs the intake queue and the commands that act on single library items. RunQueueAsync takes
 * queued paths one at a time. Each path is either linked back to a record whose source has
 * vanished, skipped because it is already in the library, or analyzed so that each resulting item
 * is saved through SaveIntakeItemAsync. The batch counters, the queue and _intakeCts are shared by
 * the loop, SaveIntakeItemAsync, FinishBatch and the Stop, Pause and Resume commands. Pause and
 * Stop both work by cancelling the token. _wasStopped alone decides whether the leftover queue is
 * kept as paused or thrown away by FinishBatch.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroLio.App.Controls;
using BraroLio.App.Services;
using BraroLio.App.Views.Pages;
using BraroLio.Core.Library;
using BraroLio.Core.Models;
using BraroLio.Core.Services;
using Wpf.Ui;
using Wpf.Ui.Abstractions.Controls;
using Wpf.Ui.Controls;

namespace BraroLio.App.ViewModels.Pages;

public sealed partial class AssetLibraryViewModel : ObservableObject, INavigationAware, IDisposable
{
    /// <summary>
    /// 识别队列。挪了位置、改了名字的老素材会接回原来那条记录上——不然就是一张新卡片。
    /// </summary>
    private async Task RunQueueAsync()
    {
        // A second call while the loop is running returns here. The running loop re-reads
        // _queue.First on every pass, so paths enqueued meanwhile are still handled.
        if (_intakeRunning || ActiveWorkGuard.IsClosing) return;
        _intakeRunning = true;
        IsIntakePaused = false;
        IsIntaking = true;
        // After a pause this source has been disposed and set to null, so resuming gets a fresh,
        // uncancelled token.
        _intakeCts ??= new();
        var token = _intakeCts.Token;

        try
        {
            // The head node is only peeked here and removed once it is handled. A cancel during
            // analysis therefore leaves the path queued for a resume.
            while (_queue.First is { } node && !token.IsCancellationRequested)
            {
                var request = node.Value;
                IntakeName = Path.GetFileName(request.Path);
                // IntakeIndex counts paths already handled, so adding one gives a 1-based
                // position; with index 2 and total 5 the headline reads item 3 of 5.
                IntakeHeadline = $"正在识别第 {IntakeIndex + 1} 个，共 {IntakeTotal} 个";

                // The short-circuit order means TryRelinkAsync, which touches the disk, runs only
                // for non-forced paths not already in the library. A relink moves an existing
                // record and adds no card.
                if (!request.Force && !IsAlreadyInLibrary(request.Path) && await TryRelinkAsync(request.Path))
                {
                    _queue.RemoveFirst();
                    _relinkedCount++;
                    IntakeIndex++;
                    UpdateIntakeProgress();
                    RefreshCounts();
                    ApplyFilter();
                    continue;
                }

                // 已经在“我的素材”里了，就别再从头识别一遍（又是读一个大包）。
                if (!request.Force && IsAlreadyInLibrary(request.Path))
                {
                    _queue.RemoveFirst();
                    _skippedCount++;
                    IntakeIndex++;
                    UpdateIntakeProgress();
                    continue;
                }

                IntakeResult result;
                // On cancellation the method returns without RemoveFirst, so the path stays
                // queued. The finally block then picks pause or finish. Any other error becomes a
                // one-failure result so the loop moves on to the next path.
                try { result = await _intake.AnalyzeAsync(request.Path, token, ReadProgressFor(request.Path)); }
                catch (OperationCanceledException) { return; }
                catch (Exception error)
                {
                    result = new IntakeResult { SourcePath = request.Path };
                    result.Failures.Add(new IntakeFailure(Path.GetFileName(request.Path), error.Message));
                }

                // The path leaves the queue only after analysis has finished, whether it succeeded
                // or failed.
                _queue.RemoveFirst();
                foreach (var failure in result.Failures) IntakeFailures.Add(failure);

                // Items are saved one after another. A failed save is recorded as a failure and
                // the rest are still saved and counted.
                foreach (var item in result.Items)
                    try { await SaveIntakeItemAsync(item); }
                    catch (Exception error)
                    {
                        // 一个素材包没存进去，别的照旧落成；别的条数照旧进摘要。
                        IntakeFailures.Add(new IntakeFailure(item.Card.Title,
                            "没能存进“我的素材”：" + error.Message));
                    }
                // Only forced re-analysis reaches this step, and only after every item from the
                // result has been saved.
                if (request.Force) await SettleRefreshOwnersAsync(request.Path, result);

                IntakeIndex++;
                UpdateIntakeProgress();
                RefreshCounts();
                ApplyFilter();
            }
        }
        finally
        {
            _intakeRunning = false;
            IsIntaking = false;
            HasIntakeFailures = IntakeFailures.Count > 0;
            // A non-empty queue here means the token was cancelled. Without _wasStopped this is a
            // pause; an empty queue or a stop goes to FinishBatch, which clears the queue.
            if (_queue.Count > 0 && !_wasStopped)
            {
                // 队里还有没做完的、又不是点了停止：算暂停，留着这些排着的条目等续上。
                IsIntakePaused = true;
                // The cancelled source is dropped so the next RunQueueAsync creates a new one
                // through ??=.
                _intakeCts?.Dispose();
                _intakeCts = null;
                IntakeHeadline = $"识别暂停了，还剩 {_queue.Count} 个";
                OnPropertyChanged(nameof(PendingCount));
            }
            else FinishBatch(nothingFound: false);
        }
    }

    /// <summary>
    /// Returns null for files under 200 MiB, missing paths (length 0) or files whose size can't be
    /// read. IntakeIndex is captured now so reports that arrive after the loop has moved to the
    /// next path are ignored.
    /// </summary>
    private IProgress<double> ReadProgressFor(string path)
    {
        long length;
        try { length = File.Exists(path) ? new FileInfo(path).Length : 0; }
        catch { return null; }

        // 小包一眨眼就完了，不用写读到多少。
        if (length < 200L * 1024 * 1024) return null;

        var name = Path.GetFileName(path);
        var index = IntakeIndex;
        return new Progress<double>(fraction =>
        {
            if (!IsIntaking || IntakeIndex != index) return;
            // 这是整批的总进度，不是单个包自己的读取进度。
            IntakeProgress = IntakeTotal == 0 ? 0 : 100.0 * (index + fraction) / IntakeTotal;
            IntakeName = $"{name} · 已读 {AssetCard.FormatSize((long)(length * fraction))} / {AssetCard.FormatSize(length)}";
        });
    }

    private void UpdateIntakeProgress()
    {
        // With 3 of 4 paths handled this shows 75; an empty batch shows 0 instead of dividing by
        // zero.
        IntakeProgress = IntakeTotal == 0 ? 0 : 100.0 * IntakeIndex / IntakeTotal;
        // 队列少了一个，待处理的数目跟着变。
        OnPropertyChanged(nameof(PendingCount));
    }

    /// <summary>
    /// 一批素材包读完，把读包时攒下的大块内存交回去。
    /// </summary>
    private static void ReleaseIntakeMemory()
    {
        // 大对象堆不会自己压缩；放在后台线程做一遍，不卡界面。
        _ = Task.Run(() =>
        {
            // CompactOnce applies to the next blocking full collection and then resets itself, so
            // only this forced collection compacts the large object heap.
            System.Runtime.GCSettings.LargeObjectHeapCompactionMode =
                System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
        });
    }

    private void FinishBatch(bool nothingFound)
    {
        // Reached from the loop's finally block and from StopIntake while paused. It drops every
        // pending path and refresh owner, so nothing can be resumed afterwards.
        _intakeCts?.Dispose();
        _intakeCts = null;
        _queue.Clear();
        _refreshOwners.Clear();
        IsIntaking = false;
        IsIntakePaused = false;
        HasIntakeFailures = IntakeFailures.Count > 0;
        ReleaseIntakeMemory();
        // 让监控文件夹一秒后再扫一遍。
        _watch.RequestScan(TimeSpan.FromSeconds(1));

        if (nothingFound)
        {
            _usage.TrackRun("asset_library.intake", "fail");
            IsIntakeSummaryOpen = false;  // 空的就别亮着
            ShowStatus(InfoBarSeverity.Warning,
                "没有找到素材包",
                "选的文件夹里没有 .unitypackage、.zip、.rar、.7z，也不像素材文件夹（里面有 Assets、Content 或模型文件）。");
            return;
        }

        // A stop always reports cancel. Otherwise any added, updated or relinked asset counts as
        // ok, failures with nothing saved count as fail, and a batch that only skipped counts as
        // ok.
        var outcome = _wasStopped ? "cancel"
            : _addedCount + _updatedCount + _relinkedCount > 0 ? "ok"
            : IntakeFailures.Count > 0 ? "fail" : "ok";
        _usage.TrackRun("asset_library.intake", outcome);

        var parts = new List<string>();
        if (_updatedCount > 0) parts.Add($"更新了 {_updatedCount} 个");
        if (_relinkedCount > 0) parts.Add($"{_relinkedCount} 个是挪了位置或改了名字的老素材，接上了原来的记录");
        if (_skippedCount > 0) parts.Add($"{_skippedCount} 个已经在“我的素材”里，跳过了");
        if (_wasStopped && IntakeTotal > IntakeIndex) parts.Add($"还有 {IntakeTotal - IntakeIndex} 个没识别");

        // The title reports the first non-zero outcome in order: added, updated, relinked, then
        // failures. Stopping keeps the added count if there is one.
        IntakeSummaryTitle = _wasStopped
            ? _addedCount > 0 ? $"已停止，加好了 {_addedCount} 个素材" : "已停止"
            : _addedCount > 0 ? $"加好了 {_addedCount} 个素材"
            : _updatedCount > 0 ? $"更新了 {_updatedCount} 个素材"
            : _relinkedCount > 0 ? $"找回了 {_relinkedCount} 个素材"
            : IntakeFailures.Count > 0 ? "没能加进“我的素材”" : "没有新素材";
        // 标题已经说了“更新了 N 个”，底下再写一遍就重了。
        if (_addedCount == 0 && _updatedCount > 0) parts.RemoveAt(0);

        IntakeNotes.Clear();
        // 一个包都没加上的时候，摘要自己那行已经讲了。
        if (_addedCount + _updatedCount > 0)
            foreach (var line in PlaceNotes()) IntakeNotes.Add(line);
        HasIntakeNotes = IntakeNotes.Count > 0;

        IntakeSummaryDetail = string.Join("；", parts);
        // Failures give Caution if anything still got in and Bad if nothing did. Without failures
        // a stop is Neutral, otherwise Good.
        IntakeSummaryTone = IntakeFailures.Count > 0
            ? _addedCount + _updatedCount + _relinkedCount > 0 ? "Caution" : "Bad"
            : _wasStopped ? "Neutral" : "Good";
        IsIntakeSummaryOpen = true;
    }

    /// <summary>
    /// 判断一个路径是不是已经在“我的素材”里了：包本身按路径认，装在容器里的按容器路径认，大小也得对上。
    /// </summary>
    private bool IsAlreadyInLibrary(string path)
    {
        // Size stays 0 for folders, missing paths or unreadable files.
        var normalized = path;
        long size = 0;
        try { if (File.Exists(path)) size = new FileInfo(path).Length; } catch { }

        // The first record whose path matches decides the result. A loose package with SourceSize
        // 0 matches on path alone. A record inside a container needs an exact size match, so a
        // folder path (size 0) matches only a container record with SourceSize 0.
        foreach (var existing in _all)
            if (!existing.IsInsideContainer && SamePath(existing.Card.LocalPath, normalized))
                // SourceSize 还是 0 的记录只按路径认。
                return existing.Extras.SourceSize == 0 || existing.Extras.SourceSize == size;
            else if (existing.IsInsideContainer && SamePath(existing.Extras.ContainerPath, normalized))
                return existing.Extras.SourceSize == size;

        return false;
    }

    /// <summary>
    /// A blank stored path never matches, even when the other path is blank too.
    /// </summary>
    private static bool SamePath(string a, string b)
        // 文件系统的大小写不敏感是常态，恒等比较不该是例外。
        => !string.IsNullOrWhiteSpace(a) && string.Equals(AssetIntakeService.NormalizePath(a), AssetIntakeService.NormalizePath(b), StringComparison.OrdinalIgnoreCase);

    private async Task SaveIntakeItemAsync(IntakeItem item)
    {
        // Matching on LocalPath reuses the existing card's id, so a re-analysis writes its
        // previews into the same folder and updates that record.
        var existing = _all.FirstOrDefault(a =>
            SamePath(a.Card.LocalPath, item.Card.LocalPath));
        var cardId = existing?.Id ?? item.Card.Id;
        // 展示截图按卡片放。
        var folder = _store.PreviewFolderFor(cardId);
        // Previews the user hid on the existing card stay hidden after a re-analysis.
        var previews = AssetLibraryStore.WithoutHidden(item.Previews,
            existing?.Extras.HiddenPreviews ?? new List<string>());

        IReadOnlyList<SavedPreview> saved = await Task.Run(() => _previews.Save(folder, previews));

        // 图片按路径缓存，截图换过之后必须让缓存丢弃，不然显示的还是旧的那批
        ImagePathConverter.Forget(folder);

        // The stored override is dropped only for existing cards listed in _resetOverrideCardIds;
        // new cards always keep it.
        var keepOverride = existing == null || !_resetOverrideCardIds.Contains(existing.Id);
        await _store.SaveAnalyzedAsync(item.Card, item.Extras, saved, existing?.Entry, keepOverride);

        // 条目清单已经存进库里，卡片上不用再留一份。
        item.Card.Items = new List<AssetItem>();
        // Version tests are carried over from the existing entry, so re-analysis does not lose
        // them.
        var entry = new LibraryEntry
        {
            Card = item.Card, Extras = item.Extras,
            Images = item.Card.Images.ToList(),
            VersionTests = existing?.Entry.VersionTests ?? new()
        };
        if (existing is not null)
        {
            existing.Replace(entry);
            existing.IsFavorite = entry.Extras.IsFavorite;  // Replace 不动它
            RefreshCompat(existing);
            RefreshCounts();
            _updatedCount++;
            // 正在看详情的就立刻刷新
            if (ReferenceEquals(Selected, existing)) LoadDetailsAsync(existing);
            AssetUpdated?.Invoke(existing);
        }
        else
        {
            // A new card goes only into _all. RunQueueAsync calls RefreshCounts and ApplyFilter
            // after the whole result has been saved.
            var added = new AssetItemViewModel(entry, SaveInfoAsync, SaveLicenseAsync) { IsNew = true };
            RefreshCompat(added);
            _all.Add(added);
            _addedCount++;
        }
    }

    /// <summary>
    /// Pending paths are reported only while a batch is running or paused; leftovers outside a
    /// batch count as 0.
    /// </summary>
    public int UnfinishedIntakeCount => _intakeRunning || IsIntaking || IsIntakePaused ? _queue.Count : 0;

    /// <summary>
    /// 清空素材库之前先停下识别，等正在跑的那一个收手。
    /// </summary>
    public async Task StopIntakeForClearAsync()
    {
        // The queue is emptied before cancelling so that a loop which finishes its current path
        // finds nothing more. _wasStopped makes its finally block finish instead of pause.
        _wasStopped = true;
        _queue.Clear();
        if (_intakeCts is not null)
        {
            _intakeCts.Cancel();
        }

        // 最长等 10 秒（200×50ms），让正在跑的识别自己返回。
        for (var waited = 0; waited < 200 && (_intakeRunning || IsIntaking); waited++)
        {
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Puts all intake and list state back to its unloaded form, including _loaded. It is meant to
    /// run after StopIntakeForClearAsync has let the loop exit.
    /// </summary>
    public void ResetAfterClear()
    {
        _intakeCts?.Dispose();
        _intakeCts = null;
        _queue.Clear();
        _refreshOwners.Clear();
        IsIntaking = false;
        IsIntakePaused = false;
        IsIntakeSummaryOpen = false;
        IntakeFailures.Clear();
        HasIntakeFailures = false;
        IntakeNotes.Clear();
        HasIntakeNotes = false;
        Selected = null;
        _all.Clear();
        _loaded = false;
        RefreshCounts();
        ApplyFilter();
        OnPropertyChanged(nameof(PendingCount));
    }

    [RelayCommand]
    private void StopIntake()
    {
        // While the loop runs, the cancel makes its finally block call FinishBatch because
        // _wasStopped is set.
        _wasStopped = true;
        _intakeCts?.Cancel();
        if (!_intakeRunning && IsIntakePaused)
        {
            // 已经暂停着、没有在跑：没人会收尾，这里自己收。
            IsIntakePaused = false;
            // While paused, no loop is running to finish the batch, so the summary is built here.
            FinishBatch(nothingFound: false);
        }
    }

    [RelayCommand]
    private void PauseIntake() => _intakeCts?.Cancel();  // 没做完的留在队里，续上时接着做

    [RelayCommand]
    private async Task ResumeIntakeAsync()
    {
        IsIntakePaused = false;
        await RunQueueAsync();
    }

    [RelayCommand]
    private void CloseIntakeSummary()
    {
        IsIntakeSummaryOpen = false;
        IntakeFailures.Clear();
        HasIntakeFailures = false;
        IntakeNotes.Clear();
        HasIntakeNotes = false;
    }

    private async Task SaveInfoAsync(AssetItemViewModel item)
    {
        try
        {
            await _store.UpdateInfoAsync(item.Card);
        }
        catch (Exception error)
        {
            ShowStatus(InfoBarSeverity.Error, "没有保存",
                "写入本地数据库时出错：" + error.Message);
        }
    }

    private async Task SaveLicenseAsync(AssetItemViewModel item)
    {
        try
        {
            // The card id is copied into the extras first so the license row is tied to this card.
            item.Extras.CardId = item.Card.Id;
            await _store.SaveLicenseAsync(item.Extras);
        }
        catch (Exception error)
        {
            ShowStatus(InfoBarSeverity.Error, "许可证没有保存",
                "写入本地数据库时出错：" + error.Message);
        }
    }

    [RelayCommand]
    private void OpenDetail(AssetItemViewModel? item)
    {
        // A command parameter takes precedence over the current selection; with neither, nothing
        // happens.
        var asset = item ?? Selected;
        if (asset is null) return;
        if (!ReferenceEquals(Selected, asset)) Selected = asset;
        // 打开详情前清掉多选。
        ClearMultiSelectionRequested?.Invoke();
        asset.FlushNoteAsync();
        LoadDetailsAsync(asset);
        _navigation.NavigateWithHierarchy(typeof(AssetDetailPage));
    }

    /// <summary>详情头里的“← 我的素材”：回到素材库。</summary>
    public void BackToLibrary() => _navigation.Navigate(typeof(AssetLibraryPage));

    [RelayCommand]
    private async Task ToggleFavoriteAsync(AssetItemViewModel? item)
    {
        item ??= Selected;
        if (item is null) return;
        var value = !item.IsFavorite;
        try
        {
            await _store.SetFavoriteAsync(item.Extras, value);
            item.IsFavorite = value;
            // 收藏数从全部条目重新数一遍；正筛着“收藏”时取消收藏，清单要跟着少一张。
            FavoriteCount = _all.Count(a => a.IsFavorite);
            if (Filter == AssetFilter.Favorites && !value) ApplyFilter();
        }
        catch (Exception error)
        {
            ShowStatus(InfoBarSeverity.Error, "没能收藏", error.Message);
        }
    }

    [RelayCommand]
    private void ImportToProject(AssetItemViewModel? item)
    {
        item ??= Selected;
        if (item is null) return;
        // 导入不了的包先说明原因，不进导入流程。
        if (item.ImportBlocker() is { } cannot)
        {
            _importCheck.PrepareUnsupported(cannot);
            _navigation.NavigateWithHierarchy(typeof(ImportCheckPage));
            return;
        }
        // Stored paths use forward slashes, and these are converted to the platform separator
        // before the import check sees them.
        _importCheck.Prepare(item.Card.LocalPath.Replace('/', Path.DirectorySeparatorChar), item.Title, CompatProject?.Id);
        _navigation.NavigateWithHierarchy(typeof(ImportCheckPage));
    }

    [RelayCommand]
    private void Reveal(AssetItemViewModel? item)
    {
        item ??= Selected;
        if (item is null) return;
        // 原文件找不到了就标成缺失，详情里才会出现找回入口。
        if (!_dialogs.Reveal(item.RevealPath.Replace('/', '\\')))
        {
            item.IsMissing = true;
            RefreshCounts();
            ShowStatus(InfoBarSeverity.Warning, "找不到原文件了",
                "它可能被移动、改名或者删掉了。在详情里点“选择新位置”就能找回；不要了的话可以从“我的素材”里移除。");
        }
    }

    [RelayCommand]
    private void CopyPath(AssetItemViewModel? item)
    {
        item ??= Selected;
        if (item is null) return;
        if (_dialogs.CopyText(item.RevealPath.Replace('/', '\\')))
            ShowStatus(InfoBarSeverity.Success, "路径已复制", "可以粘贴到资源管理器的地址栏里。");
    }

    /// <summary>重新识别一个素材；原文件找不到就先提示找回。</summary>
    [RelayCommand]
    private async Task ReanalyzeAsync(AssetItemViewModel? item)
    {
        item ??= Selected;
        if (item is null) return;

        var path = item.RevealPath;
        // The source may be a package file or an asset folder, so either kind of path counts as
        // present.
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            item.IsMissing = true;
            RefreshCounts();
            ShowStatus(InfoBarSeverity.Warning, "找不到原文件了",
                "它可能被移动或删掉了，没法重新识别。在详情里点“选择新位置”就能找回。");
            return;
        }

        StartBatchIfIdle();
        // force: true skips both the relink and the already-in-library checks, so the path is
        // analyzed again and its card updated in place.
        Enqueue([path], force: true);
        await RunQueueAsync();
    }

    /// <summary>
    /// 从“我的素材”里移除这条素材。硬盘上的素材包不动，
    /// 这个素材的备注、试用记录和截图一起删掉。
    /// </summary>
    [RelayCommand]
    private async Task RemoveAsync(AssetItemViewModel? item)
    {
        item ??= Selected;
        if (item is null) return;
        if (!await _dialogs.ConfirmAsync("从“我的素材”移除",
            "把“" + item.Title + "”从“我的素材”里移除吗？\n\n素材包本身不会被删除，还在硬盘上原来的位置。这个素材的备注、试用记录和截图会一起删掉，以后可以重新拖进来。",
            "移除", "取消"))
            return;

        int index;
        try
        {
            await _store.RemoveAsync(item.Id);
        }
        catch (Exception error)
        {
            ShowStatus(InfoBarSeverity.Error, "没能移除", error.Message);
            return;
        }

        // The index is taken before removal, so the next card moves into it. Removing index 4 of 5
        // leaves 4 cards, and the clamp selects index 3.
        index = Assets.IndexOf(item);
        _all.Remove(item);
        Assets.Remove(item);
        ForgetInLists([item.Id]);
        Selected = Assets.Count == 0 ? null : Assets[Math.Clamp(index, 0, Assets.Count - 1)];
        RefreshCounts();
        ApplyFilter();
        AssetRemoved?.Invoke(item.Id);
        ShowStatus(InfoBarSeverity.Informational, "已把“" + item.Title + "”移出“我的素材”", "硬盘上的素材包没有被改动。");
    }

    [RelayCommand]
    private void DismissSourceNotice()
    {
        IsSourceNoticeDismissed = true;
        _settings.Current.AssetSourceNoticeDismissed = true;
        _settings.Save();
    }

    [RelayCommand]
    private void DismissMissingHint() => IsMissingHintDismissed = true;

    [RelayCommand]
    private void ShowMissingOnly()
    {
        SearchText = "";
        SelectedType = AllTypes;
        Filter = AssetFilter.Missing;
    }

    /// <summary>
    /// Source paths are compared without regard to case, as SamePath does.
    /// </summary>
    private List<AssetItemViewModel> ItemsWithSource(string source)
        => _all.Where(a => string.Equals(a.SourcePath, source, StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>
    /// The group's size is the first positive SourceSize among its items, or 0 when none has one,
    /// and that 0 makes TryRelinkAsync drop the group.
    /// </summary>
    private static MissingSource ToMissing(IGrouping<string, AssetItemViewModel> group)
        => new(group.Key, group.Select(a => a.SourceSize).FirstOrDefault(s => s > 0),
            AssetRelocation.WasFolder(group.Key));

    private async Task RelocateAsync(IReadOnlyList<AssetItemViewModel> items, string oldSource, string newSource)
    {
        var entries = items.Select(i => i.Entry).ToList();
        // The store work runs off the UI thread. Afterwards each item is re-applied from its entry
        // and loses its missing flag.
        await Task.Run(() => _store.RelocateAsync(entries, oldSource, newSource));
        foreach (var item in items)
        {
            item.Replace(item.Entry);
            item.IsMissing = false;
        }
        RefreshCounts();
        if (Filter == AssetFilter.Missing)
        {
            ApplyFilter();  // 只属于“原文件不见了”这一类的，挪对地方自己就该消失
        }
    }

    /// <summary>
    /// 挪了位置或改了名字的老素材：按大小和路径认出原来那条记录，接到新位置上，不再当成新卡片。
    /// 只认原位置已经不在了的。
    /// </summary>
    private async Task<bool> TryRelinkAsync(string path)
    {
        long size;
        // Only files are relinked; a folder or an unreadable path returns false and is analyzed as
        // usual.
        try { if (!File.Exists(path)) return false; size = new FileInfo(path).Length; }
        catch { return false; }

        // 候选：已经缺失的，或者大小对得上的。
        var candidates = _all
            .Where(a => a.IsMissing || a.SourceSize == size)
            .GroupBy(a => a.SourcePath!, StringComparer.OrdinalIgnoreCase)
            .Select(g => new { Group = g, Old = ToMissing(g) })
            .Where(x => x.Old.Size > 0)
            .Select(x => new { x.Group, x.Old,
                Score = AssetRelocation.MatchScore(x.Old, path, size, candidateIsFolder: false) })
            .Where(x => x.Score > 0)
            .ToList();
        if (candidates.Count == 0) return false;

        // Only sources that FindMissing reports as gone stay candidates, so a record whose
        // original still exists is never moved.
        var gone = await Task.Run(() => AssetRelocation.FindMissing(candidates.Select(c => c.Old.Source)));
        candidates = candidates.Where(c => gone.Contains(c.Old.Source)).ToList();
        if (candidates.Count == 0) return false;

        var best = candidates.Max(c => c.Score);
        var winners = candidates.Where(c => c.Score == best).ToList();
        // A tie between best scores is left unresolved, and the path is analyzed as a new package.
        if (winners.Count != 1) return false;

        try
        {
            await RelocateAsync(winners[0].Group.ToList(), winners[0].Old.Source, path);
            return true;
        }
        catch { return false; }
    }
}
