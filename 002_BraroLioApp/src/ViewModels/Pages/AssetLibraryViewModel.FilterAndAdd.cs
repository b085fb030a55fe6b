/*
 * Narrows the full item list `_all` into the visible `Assets` collection, loads records and a
 * guide for the selected card, and drives adding packages to the library. `ApplyFilter` filters by
 * category, then by type, then orders the items in one of three ways: by the chosen sort, by a
 * provisional name/tag match, or by stored scores once `_scoredQuery` equals the trimmed query. It
 * then hides incompatible items and rewrites the count and empty-result texts. `AddPathsAsync`,
 * `FindLocalAssetsAsync` and `RefreshOldCardsAsync` each call `StartBatchIfIdle` first, then push
 * deduplicated paths through `Enqueue` and hand off to `RunQueueAsync`. Batch state such as
 * `IntakeFailures`, `_placeCounts` and the shared `_intakeCts` carries over between calls while an
 * intake is running or paused.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroLio.App.Services;
using BraroLio.Core.Library;
using BraroLio.Core.Projects;
using System.IO;
using System.Threading;
using Wpf.Ui.Abstractions.Controls;

namespace BraroLio.App.ViewModels.Pages;

/// <summary>
/// 「我的素材」页：素材卡片的分类、搜索、详情、添加、批量识别。
/// </summary>
public sealed partial class AssetLibraryViewModel : ObservableObject, INavigationAware, IDisposable
{
    /// <summary>
    /// Rebuilds the visible list from scratch on each call; the order of steps matters because the
    /// compatibility hiding and the selection restore both work on the already sorted result.
    /// </summary>
    private void ApplyFilter()
    {
        // A List filter with no `ActiveList` falls through to the default arm and shows every
        // item.
        var source = Filter switch
        {
            AssetFilter.Unity => _all.Where(a => a.EngineKind == AssetEngineKind.Unity),
            AssetFilter.Unreal => _all.Where(a => a.EngineKind == AssetEngineKind.Unreal),
            AssetFilter.Other => _all.Where(a => a.EngineKind == AssetEngineKind.Other),
            AssetFilter.Favorites => _all.Where(a => a.IsFavorite),
            AssetFilter.Missing => _all.Where(a => a.IsMissing),
            AssetFilter.List when ActiveList != null => _all.Where(ActiveList.Contains),
            _ => (IEnumerable<AssetItemViewModel>)_all
        };

        // `AllTypes` is the "no type chosen" value; any other value keeps only cards whose
        // `TypeText` matches exactly.
        if (SelectedType != AllTypes)
        {
            source = source.Where(a => a.TypeText == SelectedType);
        }

        var query = SearchText.Trim();
        List<AssetItemViewModel> sorted;
        // An empty query clears `MatchText` on every item in `_all`, not just the filtered ones,
        // so a card hidden now won't show an old "inside the package" hint when it reappears.
        if (query.Length == 0)
        {
            foreach (var item in _all)
            {
                item.MatchText = "";
            }

            // An unrecognised sort label falls back to newest first by the card's `CreatedAt`.
            sorted = SelectedSort switch
            {
                "按名称" => source.OrderBy(a => a.Title, StringComparer.CurrentCultureIgnoreCase).ToList(),
                "最大的在前" => source.OrderByDescending(a => a.FileSize).ToList(),
                _ => source.OrderByDescending(a => a.Card.CreatedAt).ToList(),
            };
        }
        else if (_scoredQuery != query)
        {
            // 还没收到这个搜索词的打分，先按文件名和标签照着挑。
            sorted = source
                .Where(a => a.Title.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                    || a.Tags.Any(t => t.Contains(query, StringComparison.CurrentCultureIgnoreCase)))
                .ToList();
        }
        else
        {
            // 先按文件名/标签的分排，再按包里对得上的文件数。说不出来的相关度不要，
            // 不然搜「测试」会递一堆完全不认识的包。
            var scored = new List<(AssetItemViewModel Asset, int Title, int Inside)>();
            foreach (var a in source)
            {
                // Items with no title score get 0 here, and items with no inside match get `(0,
                // "")` below.
                var title = _titleScores.GetValueOrDefault(a.Id);
                var inside = _insideMatches.TryGetValue(a.Id, out var m) ? m : (0, "");
                // The hint appears only when the title gave nothing and files inside matched. For
                // example, (1, "a.png") gives "包里有 a.png", while (3, "a.png") gives the count form
                // with 3.
                a.MatchText = title == 0 && inside.Item1 > 0
                    ? inside.Item1 == 1
                        ? $"包里有 {inside.Item2}"
                        : $"包里有 {inside.Item1:N0} 个文件对得上，例如 {inside.Item2}"
                    : "";
                // Items scoring 0 on both counts are dropped entirely rather than listed last.
                if (title > 0 || inside.Item1 > 0)
                {
                    scored.Add((a, title, inside.Item1));
                }
            }

            // 同分再按名字排，自己翻自己的素材库不能每次顺序都不一样。
            sorted = scored
                .OrderByDescending(x => x.Title)
                .ThenByDescending(x => x.Inside)
                .ThenBy(x => x.Asset.Title, StringComparer.CurrentCultureIgnoreCase)
                .Select(x => x.Asset)
                .ToList();
        }

        // 和当前项目不兼容的素材藏起来。
        sorted = WithoutIncompatible(sorted, out var hiddenByCompat);

        // ApplyFilter 每打一次字都会重跑，但多数时候筛出来的东西没变；没变就不重置列表。
        var previous = Selected;
        // Replacing the collection only when the sequence differs avoids rebuilding the bound list
        // on keystrokes that don't change the result.
        if (!Assets.SequenceEqual(sorted))
        {
            Assets.ReplaceAll(sorted);
        }

        // 原来选中的卡片还在列表里就留着，不然选第一张。
        Selected = previous != null && Assets.Contains(previous) ? previous : Assets.FirstOrDefault();

        // 有筛选条件时计数条说「找到」多少个；「没有结果」要知道是哪里没有。
        var hasCondition = Filter != AssetFilter.All || SelectedType != AllTypes || query.Length > 0 || hiddenByCompat > 0;
        // For example, 40 visible cards with 2 hidden by compatibility give "找到 40 个（藏了 2 个不兼容的）",
        // because any hidden card also counts as a condition.
        ResultCountText = (hasCondition ? $"找到 {Assets.Count:N0} 个" : $"{Assets.Count:N0} 个素材")
            + (hiddenByCompat > 0 ? $"（藏了 {hiddenByCompat:N0} 个不兼容的）" : "");
        // The empty-state panel needs a non-empty library, and it stays down while a search with a
        // query is still in progress, so it doesn't flash before scores arrive.
        ShowNoResult = TotalCount > 0 && Assets.Count == 0 && (!IsSearching || query.Length == 0);
        // Priority of the message: a typed query first, then compatibility hiding, then a hint
        // specific to the current filter.
        NoResultText = query.Length > 0
            ? $"没有找到和“{query}”有关的素材"
            : hiddenByCompat > 0
                ? $"这里的素材都和“{CompatProject?.Name}”不兼容，已经藏起来了。\n点「适合 {CompatProject?.Name}」，关掉「隐藏不兼容的」就能看到。"
                : Filter switch
                {
                    AssetFilter.Favorites => "还没有收藏的素材：点素材卡片右上角的星星就能收藏。",
                    AssetFilter.Missing => "所有素材的原文件都找得到。",
                    AssetFilter.List when ActiveList != null => $"“{ActiveList.Name}”里还没有素材。\n回到「全部」把素材卡片拖到右边的清单上；也可以点一个素材，在右边点「加到清单」。",
                    _ => "这个分类下还没有素材。",
                };
        // 素材库里搜不到就去「发现」搜；带上当前搜索框的词，不用再打一遍。
        var pageLabel = query.Length > 12 ? query[..12] + "…" : query;
        // `pageLabel` keeps the button short: a 15-character query shows its first 12 characters
        // followed by "…".
        DiscoverSearchButtonText = query.Length > 0
            ? $"在「发现」里搜索“{pageLabel}” ›"
            : "去「发现」看看免费素材 ›";
        // These two properties are computed, so they are raised by hand after the state they read
        // has been updated.
        OnPropertyChanged(nameof(ShowDiscoverSearchPrompt));
        OnPropertyChanged(nameof(ShowDiscoverFilterPrompt));
    }

    /// <summary>
    /// Raises change notifications for the three discover-related bindings together, so they
    /// re-evaluate as a set.
    /// </summary>
    private void NotifyDiscoverEntryChanged()
    {
        OnPropertyChanged(nameof(IsDiscoverEnabled));
        OnPropertyChanged(nameof(ShowDiscoverSearchPrompt));
        OnPropertyChanged(nameof(ShowDiscoverFilterPrompt));
    }

    [RelayCommand]
    private void SearchInDiscover()
    {
        // Hands the trimmed search-box text to the discover page as its second argument, with an
        // empty first argument.
        _discoverNavigator.OpenDiscover(string.Empty, SearchText.Trim());
    }

    [RelayCommand]
    private void OpenDiscoverFreePacks()
    {
        _discoverNavigator.OpenFreeMaterials();
    }

    [RelayCommand]
    private void ClearSearch()
    {
        SearchText = "";
    }

    [RelayCommand]
    private void ClearFilters()
    {
        // Resets the three user conditions that feed `hasCondition`; compatibility hiding is left
        // as it is.
        SearchText = "";
        Filter = AssetFilter.All;
        SelectedType = AllTypes;
    }

    /// <summary>
    /// Runs when a card is selected. It re-checks the file, loads trial and issue records, then
    /// loads the guide, and drops results whenever the selection moved on during an await.
    /// </summary>
    private async Task LoadDetailsAsync(AssetItemViewModel item)
    {
        // 点素材时只确认这一条路径在不在。
        var source = item.SourcePath;
        // Only this one path is checked, off the UI thread; the counts are refreshed only when the
        // missing state actually flipped.
        var missing = await Task.Run(() => AssetRelocation.FindMissing([source]).Count > 0);
        if (item.IsMissing != missing)
        {
            item.IsMissing = missing;
            RefreshCounts();
        }

        try
        {
            // 只用 Id 问库，读回试用记录。
            var card = new Core.Models.AssetCard { Id = item.Id };
            // The throwaway card carries just the Id, so `LoadRecordsAsync` fills its lists
            // without touching `item.Card`.
            await Task.Run(() => _store.LoadRecordsAsync(card));
            // If the user picked another card while loading, these records are discarded instead
            // of being written into a card no longer shown.
            if (Selected != item)
            {
                return;
            }

            // Clearing before adding keeps records from piling up when the same card is selected
            // again.
            item.Records.Clear();
            // 版本试用和问题记录合在一起，新的在前。
            foreach (var record in card.VersionTests.Select(AssetRecordViewModel.From)
                .Concat(card.Issues.Select(AssetRecordViewModel.From))
                .OrderByDescending(r => r.UpdatedAt))
            {
                item.Records.Add(record);
            }

            item.RecordsLoaded = true;
            item.NotifyRecordsChanged();
        }
        catch (Exception ex)
        {
            // A read failure is reported but does not stop the guide from loading below.
            ShowStatus(Wpf.Ui.Controls.InfoBarSeverity.Error, "读不出试用记录", ex.Message);
        }

        // The selection is checked again because the guide load is a further await.
        if (Selected != item)
        {
            return;
        }

        await LoadGuideAsync(item);
    }

    /// <summary>
    /// Loads the guide at most once per item.
    /// </summary>
    private async Task LoadGuideAsync(AssetItemViewModel item)
    {
        if (item.GuideLoaded)
        {
            return;
        }

        try
        {
            var card = item.Card;
            var loaded = await Task.Run(() => _store.LoadGuideAsync(card));
            // The item is marked loaded before `Guide` is set, and the catch marks it too, so a
            // failed load is not retried on later selections. Cancellation is excluded from the
            // catch and propagates to the caller.
            item.GuideLoaded = true;
            item.Guide = loaded == null ? null : new PackageGuideViewModel(loaded, false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            item.GuideLoaded = true;
        }
    }

    [RelayCommand]
    private void SelectImage(GalleryImage? image)
    {
        if (Selected != null && image != null)
        {
            Selected.SelectedImage = image;
        }
    }

    /// <summary>文件夹图标那一行：挑一个或多个素材包收进来。</summary>
    [RelayCommand]
    private async Task AddFilesAsync()
    {
        var paths = _dialogs.PickFiles("选择素材包（可以多选）", PackageFilter, true);
        if (paths.Count > 0)
        {
            await AddPathsAsync(paths);
        }
    }

    /// <summary>文件夹图标那一行：挑一个文件夹，里面带的素材包全都收进来。</summary>
    [RelayCommand]
    private async Task AddFolderAsync()
    {
        var paths = _dialogs.PickFolders("选择放素材的文件夹（会找出里面所有的素材包）");
        if (paths.Count > 0)
        {
            await AddPathsAsync(paths);
        }
    }

    /// <summary>拖拽文件、拖拽文件夹、选文件按钮共用的入口；识别一件一件过去，常驻动态区会说现在识别到哪一个。</summary>
    public async Task AddPathsAsync(IReadOnlyList<string> paths)
    {
        // Unsupported entries are found from the raw input, before the candidate search expands
        // folders.
        var unsupported = AssetIntakeService.FindUnsupported(paths);
        // Starting a batch only when idle means a drop during a running intake joins the current
        // batch and its summary.
        StartBatchIfIdle();
        IsPreparing = true;
        IsIntaking = true;
        IntakeHeadline = "正在找素材包…";
        IntakeName = paths.Count == 1 ? Path.GetFileName(paths[0].TrimEnd('\\', '/')) : $"{paths.Count} 个文件和文件夹";
        // The existing token source is reused, so stopping the running batch also cancels this
        // search.
        _intakeCts ??= new CancellationTokenSource();
        var token = _intakeCts.Token;
        List<string> candidates;
        try
        {
            // Cancelling the search is treated as "nothing found", not as an error.
            candidates = await Task.Run(() => AssetIntakeService.FindCandidates(paths, token), token);
        }
        catch (OperationCanceledException)
        {
            candidates = [];
        }

        IsPreparing = false;
        foreach (var path in unsupported)
        {
            IntakeFailures.Add(new IntakeFailure(Path.GetFileName(path), "不是素材包（能识别 .unitypackage、.zip、.rar、.7z、模型文件和素材文件夹）"));
        }

        // Blocked locations are removed here and recorded as failures before anything is queued.
        candidates = await FilterPlacesAsync(candidates);
        Enqueue(candidates);
        // With nothing queued and no queue running, the batch ends at once; it counts as
        // successful only if no failures were recorded.
        if (candidates.Count == 0 && !_intakeRunning)
        {
            FinishBatch(IntakeFailures.Count == 0);
            return;
        }

        await RunQueueAsync();
    }

    /// <summary>一键找本机已下载的素材（Unity Asset Store 和 Epic 的缓存）。</summary>
    [RelayCommand]
    private async Task FindLocalAssetsAsync()
    {
        // The notice is shown once; after it is accepted, the flag is saved to settings and later
        // runs skip it.
        if (!_settings.Current.AssetDiscoveryNoticeAccepted)
        {
            const string text = "技艺宝盒会看看下面这些地方有没有你下载过的素材：\n\n" +
                "•  Unity Asset Store 的下载缓存\n" +
                "•  Epic 启动器的素材缓存（VaultCache）\n\n" +
                "找到的素材会一个一个识别，随时可以停。";
            if (!await _dialogs.ConfirmAsync("帮我找素材", text, "开始查找", "取消"))
            {
                return;
            }

            _settings.Current.AssetDiscoveryNoticeAccepted = true;
            _settings.Save();
        }

        StartBatchIfIdle();
        IsPreparing = true;
        IsIntaking = true;
        IntakeHeadline = "正在找你下载过的素材…";
        IntakeName = "Unity Asset Store 下载缓存、Epic 素材缓存";
        _intakeCts ??= new CancellationTokenSource();
        var token = _intakeCts.Token;
        List<string> packages;
        try
        {
            packages = await Task.Run(() => LocalAssetDiscovery.FindPackages(
                LocalAssetDiscoveryOptions.Default(), token), token);
        }
        catch (OperationCanceledException)
        {
            packages = [];
        }

        IsPreparing = false;
        // When nothing is found and no queue is running, the intake panel closes and an
        // informational status explains where the app looked.
        if (packages.Count == 0 && !_intakeRunning)
        {
            IsIntaking = false;
            IsIntakeSummaryOpen = false;
            ShowStatus(Wpf.Ui.Controls.InfoBarSeverity.Informational,
                "没有找到下载过的素材", "Unity Asset Store 下载缓存和 Epic 素材缓存里都是空的。素材包放在别的地方的话，直接拖进来就行。");
            return;
        }

        Enqueue(packages);
        await RunQueueAsync();
    }

    [RelayCommand]
    private async Task RefreshOldCardsAsync()
    {
        // Only cards that need a new preview and whose file is not known to be missing are taken.
        var old = _all.Where(a => a.NeedsPreviewRefresh && !a.IsMissing).ToList();
        IsOldCardsHintDismissed = true;
        StartBatchIfIdle();
        // Resolving sources touches the disk, so it runs off the UI thread.
        var work = await Task.Run(() => old
            .Select(a => (Asset: a, Source: AssetIntakeService.ResolveSource(a.Card.LocalPath, out _)))
            .ToList());
        var requests = new List<string>();
        foreach (var (asset, source) in work)
        {
            // A card whose source cannot be resolved is marked missing and reported, and no
            // request is made for it.
            if (source == null)
            {
                asset.IsMissing = true;
                IntakeFailures.Add(new IntakeFailure(asset.Title, "找不到这个文件了，可能被移动或删除了"));
                continue;
            }

            // Cards that resolve to the same source share one request. For example, two cards from
            // one archive produce one queued path with two owners.
            if (!_refreshOwners.TryGetValue(source, out var owners))
            {
                _refreshOwners[source] = owners = [];
                requests.Add(source);
            }

            owners.Add(asset);
        }

        // `force: true` makes the queue re-process paths that are already in the library.
        Enqueue(requests, force: true);
        RefreshCounts();
        // If every card failed to resolve, the queue is empty and the batch finishes without
        // running.
        if (_queue.Count == 0 && !_intakeRunning)
        {
            FinishBatch(false);
            return;
        }

        await RunQueueAsync();
    }

    /// <summary>
    /// 老卡片再识别的结算：收下新预览，来源文件的指纹一起留下，
    /// 下回打开就不用再识别一遍。
    /// </summary>
    private async Task SettleRefreshOwnersAsync(string path, IntakeResult result)
    {
        // The owners are removed whatever the outcome; a result with no items leaves their extras
        // unchanged.
        if (!_refreshOwners.Remove(path, out var owners) || result.Items.Count == 0)
        {
            return;
        }

        // The fingerprint is taken once per path and shared by all its owners.
        var (size, modified) = AssetIntakeService.Fingerprint(path);
        // Owners that no longer need a refresh are skipped.
        foreach (var owner in owners.Where(o => o.NeedsPreviewRefresh))
        {
            // 来源文件的大小、修改时间和预览版本一起存下。
            owner.Extras.CardId = owner.Id;
            owner.Extras.SourceSize = size;
            // When no modification time is available, the current time is stored instead.
            owner.Extras.SourceModifiedAt = modified ?? DateTime.Now;
            owner.Extras.PreviewVersion = 2;
            // The container path is recorded only when the card's own path differs from the
            // processed source, as with a card that lives inside an archive.
            if (!SamePath(owner.Card.LocalPath, path))
            {
                owner.Extras.ContainerPath = path;
            }

            try
            {
                await _store.SaveExtrasAsync(owner.Extras);
            }
            catch
            {
            }

            owner.Replace(owner.Entry);
        }
    }

    [RelayCommand]
    private void DismissOldCardsHint()
    {
        IsOldCardsHintDismissed = true;
    }

    /// <summary>入队，顺带去掉已经在队里的重复路径（拖拽、选文件可能把同一个包报两次）。</summary>
    private void Enqueue(IEnumerable<string> paths, bool force = false)
    {
        // Seeded from the queue and compared case-insensitively, so a path is skipped if it is
        // already queued or appears twice in this input.
        var known = new HashSet<string>(_queue.Select(r => r.Path), StringComparer.OrdinalIgnoreCase);
        foreach (var path in paths)
        {
            // Paths are normalised before comparison, so different spellings of the same file
            // count as duplicates.
            var normalized = AssetIntakeService.NormalizePath(path);
            if (!known.Add(normalized))
            {
                continue;
            }

            _queue.AddLast(new IntakeRequest(normalized, force));
            // The total grows only for newly queued paths, which keeps the progress denominator
            // consistent with the queue.
            IntakeTotal++;
        }

        UpdateIntakeProgress();
    }

    /// <summary>
    /// 识别前先把挑出来的东西分一遍：不能收的位置直接挡下；
    /// 「下载」文件夹、桌面、U 盘和网络位置上的记个数，最后提醒一句。
    /// </summary>
    private async Task<List<string>> FilterPlacesAsync(List<string> candidates)
    {
        // Classifying locations may touch the disk, so it runs off the UI thread.
        var classified = await Task.Run(() => candidates
            .Select(c => (Path: c, Place: SourcePlace.Classify(c)))
            .ToList());
        var keep = new List<string>();
        foreach (var (candidate, place) in classified)
        {
            // A non-null reason means the location cannot be taken; the candidate becomes a
            // failure and is not kept.
            var blocked = SourcePlace.BlockReason(place);
            if (blocked != null)
            {
                IntakeFailures.Add(new IntakeFailure(Path.GetFileName(candidate), blocked));
                continue;
            }

            // Normal places and packages already in the library are not counted, so re-adding a
            // package doesn't repeat the warning.
            if (place != SourcePlaceKind.Normal && !IsAlreadyInLibrary(candidate))
            {
                // Counts accumulate across the whole batch, so several drops into one run produce
                // one combined note per kind.
                _placeCounts[place] = _placeCounts.GetValueOrDefault(place) + 1;
            }

            keep.Add(candidate);
        }

        return keep;
    }

    /// <summary>
    /// Produces one note per location kind counted in this batch, lazily as the caller enumerates.
    /// </summary>
    private IEnumerable<string> PlaceNotes()
    {
        // Ordered by kind so the notes keep a fixed order. Normal has no case and produces no
        // note.
        foreach (var (place, count) in _placeCounts.OrderBy(p => p.Key))
        {
            // Kinds without a case here yield nothing.
            switch (place)
            {
                case SourcePlaceKind.Downloads:
                    yield return $"{count} 个在“下载”文件夹里：这里常被清理软件清掉。建议挪到固定的素材文件夹，挪完在“我的素材”点「在文件夹里找回」，原来的记录都能接上。";
                    break;
                case SourcePlaceKind.Desktop:
                    yield return $"{count} 个在桌面上：这里常被清理软件清掉。建议挪到固定的素材文件夹，挪完在“我的素材”点「在文件夹里找回」，原来的记录都能接上。";
                    break;
                case SourcePlaceKind.Removable:
                    yield return $"{count} 个在 U 盘或移动硬盘上：拔掉以后会显示“找不到原文件”，插回来就好了。";
                    break;
                case SourcePlaceKind.Network:
                    yield return $"{count} 个在网络位置上：断开连接时打不开，连上就好了。";
                    break;
            }
        }
    }

    /// <summary>
    /// Resets the batch only when nothing is running or paused, so new work added mid-run keeps
    /// earlier failures, notes and counters.
    /// </summary>
    private void StartBatchIfIdle()
    {
        if (_intakeRunning || IsIntakePaused)
        {
            return;
        }

        IsIntakeSummaryOpen = false;
        IntakeFailures.Clear();
        HasIntakeFailures = false;
        IntakeNotes.Clear();
        HasIntakeNotes = false;
        _placeCounts.Clear();
        _addedCount = _updatedCount = _skippedCount = _relinkedCount = 0;
        _wasStopped = false;
        IntakeIndex = 0;
        IntakeTotal = 0;
        IntakeProgress = 0;
        // Clearing `IsNew` here means only cards added in this new batch are marked as new.
        foreach (var item in _all)
        {
            item.IsNew = false;
        }
    }
}
