/*
 * Handles the asset-list side of the library page: creating, renaming and deleting lists, adding
 * and removing cards, drag-and-drop onto lists, linking a list to a game project, showing a list's
 * credits, and watching folders for new files. Every store write runs through Task.Run and is
 * awaited. View-model state is touched only after the await succeeds, so a failed write shows an
 * error and leaves Lists, ActiveList and Filter as they were. Lists, ActiveList, Filter, Selected
 * and _multiSelection are shared across these methods. AfterListChanged and RefreshSelectedLists
 * keep the chip count and the selected card's list membership in step after each change.
 */
using System.IO;
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroLio.App.Services;
using BraroLio.Core.Library;
using BraroLio.Core.Projects;
using Wpf.Ui.Controls;

namespace BraroLio.App.ViewModels.Pages;

public sealed partial class AssetLibraryViewModel
{
    // 清单×项目的关联：改的是清单本身，不是任何素材的选中状态。

    private void NotifyListProject()
    {
        // Called only after a project link or unlink has been saved, so the badge, engine and
        // picker rows are refreshed against the updated list model.
        FollowListProject();
        OnPropertyChanged(nameof(ActiveListProject));
        OnPropertyChanged(nameof(HasActiveListProject));
        NotifyPickerRows();
        OnPropertyChanged(nameof(ActiveListProjectBadge));
        OnPropertyChanged(nameof(ActiveListProjectEngine));
    }

    [RelayCommand]
    private async Task LinkListProjectAsync(GameProject project)
    {
        // Nothing is written when no list is active, no project was given, or the list already
        // points at that project.
        if (ActiveList is not { } list || project is null || list.Model.ProjectId == project.Id)
            return;
        try
        {
            // The store call runs on a worker thread. The notifications that follow run after the
            // await returns.
            await Task.Run(() => _store.SetListProjectAsync(list.Model, project.Id));
        }
        catch (Exception ex)
        {
            // Returning here skips NotifyListProject, so the bindings keep showing the previous
            // link.
            ShowStatus(InfoBarSeverity.Error, "没能关联项目", ex.Message);
            return;
        }
        NotifyListProject();
    }

    [RelayCommand]
    private async Task UnlinkListProjectAsync()
    {
        // A list with no project has nothing to unlink.
        if (ActiveList is not { } list || list.Model.ProjectId is null)
            return;
        try
        {
            // Passing null as the project id is how the link is cleared.
            await Task.Run(() => _store.SetListProjectAsync(list.Model, null));
        }
        catch (Exception ex)
        {
            ShowStatus(InfoBarSeverity.Error, "没能取消关联", ex.Message);
            return;
        }
        NotifyListProject();
    }

    /// <summary>
    /// Records which picker is being opened in IsCompatPicker and returns the project the picker
    /// starts from: CompatProject for the compat picker, otherwise the active list's project.
    /// </summary>
    public GameProject? PrepareProjectPicker(bool forCompat = false)
    {
        IsCompatPicker = forCompat;
        return forCompat ? CompatProject : ActiveListProject;
    }

    [RelayCommand]
    private void GoToProjects()
    {
        _navigation.Navigate(typeof(Views.Pages.ProjectsPage));
    }

    [RelayCommand]
    private void CheckActiveList()
    {
        if (ActiveList is not { } list) return;
        // 把当前正在看的清单交给点检页，然后进去。
        _listCheck.Prepare(list.Id);
        _navigation.NavigateWithHierarchy(typeof(Views.Pages.ListCheckPage));
    }

    [RelayCommand]
    private async Task ShowListCreditsAsync(AssetListViewModel? list)
    {
        list ??= ActiveList;
        if (list is null) return;
        // 用户刚输入署名就点"本清单附的声明"，不能丢。
        if (Selected is not null)
            await Selected.FlushLicenseAsync();
        // Entries follow the order of _all, filtered to cards the list contains, not the order in
        // which cards were added to the list.
        var entries = _all.Where(list.Contains)
            .Select(CreditsEntryOf).ToList();
        _usage.TrackRun("asset_library.credits", "ok");
        // A non-null result is the id of an asset the user chose to go back to from the credits
        // dialog.
        var reopen = await _dialogs.ShowCreditsAsync(new CreditsViewModel(list.Name, entries, _dialogs));
        if (reopen is not null) SelectById(reopen); // 回到那个素材去改
    }

    /// <summary>
    /// Uses EffectiveLicense together with the author and source fields that the credits dialog
    /// shows per asset.
    /// </summary>
    public static CreditsEntry CreditsEntryOf(AssetItemViewModel item) => new(
        item.Id, item.Title, item.EffectiveLicense, item.LicenseAuthor, item.LicenseSource);

    /// <summary>
    /// The id is always stored as pending first. It is shown right away only when the page is both
    /// active and loaded; otherwise it stays in _pendingListId.
    /// </summary>
    public void RequestShowList(string listId)
    {
        _pendingListId = listId;
        if (_isActive && _loaded)
        {
            // Cleared before showing so the same request cannot be handled a second time.
            _pendingListId = null;
            ShowListById(listId);
        }
    }

    private void ShowListById(string listId)
    {
        // An id that matches no list is ignored without any message.
        if (Lists.FirstOrDefault(l => l.Id == listId) is { } list)
        {
            // Search text and type filter are reset so every card in the list is visible when it
            // opens.
            SearchText = "";
            SelectedType = AllTypes;
            ShowList(list);
        }
    }

    private async Task LoadListsAsync()
    {
        List<AssetList> lists;
        try
        {
            // If loading fails, the current Lists collection is left exactly as it was.
            lists = await Task.Run(() => _store.LoadListsAsync());
        }
        catch (Exception ex)
        {
            ShowStatus(InfoBarSeverity.Error, "读不出清单", ex.Message);
            return;
        }
        // The active list is remembered by id because the collection is rebuilt with new
        // view-model instances. If that id is gone, ActiveList becomes null and the List filter
        // falls back to All.
        var activeId = ActiveList?.Id;
        Lists.Clear();
        foreach (var model in lists)
            Lists.Add(new AssetListViewModel(model));
        OnPropertyChanged(nameof(HasLists));
        ActiveList = Lists.FirstOrDefault(l => l.Id == activeId);
        if (Filter == AssetFilter.List && ActiveList is null)
            Filter = AssetFilter.All;
        RefreshSelectedLists();
    }

    [RelayCommand]
    private void ShowList(AssetListViewModel? list)
    {
        if (list is null) return;
        ActiveList = list;
        // When the filter is already List, Filter keeps the same value, so the view is refiltered
        // directly for the newly chosen list.
        if (Filter == AssetFilter.List)
        {
            ApplyFilter();
            return;
        }
        Filter = AssetFilter.List;
    }

    [RelayCommand]
    private async Task CreateListAsync()
    {
        var list = await AskNewListAsync();
        if (list is not null)
        {
            _usage.TrackRun("asset_library.list_create", "ok");
            ShowList(list);
        }
    }

    private async Task<AssetListViewModel?> AskNewListAsync()
    {
        // The validator sees every existing list model and passes null as the last argument, where
        // a rename passes the list being renamed.
        var name = await _dialogs.AskTextAsync("新建清单", ListExplain, "", "清单的名字", "新建",
            text => AssetList.ValidateName(text, Lists.Select(l => l.Model), null));
        // A null name ends here without calling the store.
        if (name is null) return null;
        try
        {
            // The new view model is added to Lists only after the store has created the list.
            var list = new AssetListViewModel(await Task.Run(() => _store.CreateListAsync(name)));
            Lists.Add(list);
            OnPropertyChanged(nameof(HasLists));
            return list;
        }
        catch (Exception ex)
        {
            ShowStatus(InfoBarSeverity.Error, "没能新建清单", ex.Message);
            return null;
        }
    }

    [RelayCommand]
    private async Task RenameListAsync(AssetListViewModel? list)
    {
        list ??= ActiveList;
        if (list is null) return;
        var name = await _dialogs.AskTextAsync("给清单改名", "", list.Name, "清单的名字", "改名",
            text => AssetList.ValidateName(text, Lists.Select(l => l.Model), list.Model));
        // An unchanged name skips the store call entirely.
        if (name is null || name == list.Name) return;
        try
        {
            await Task.Run(() => _store.RenameAssetListAsync(list.Model, name));
            // The chip text, the remove-button text and, under the List filter, the filtered view
            // are updated after the new name is saved.
            list.Refresh();
            OnPropertyChanged(nameof(ListChipText));
            OnPropertyChanged(nameof(RemoveFromActiveListText));
            if (Filter == AssetFilter.List)
                ApplyFilter();
        }
        catch (Exception ex)
        {
            ShowStatus(InfoBarSeverity.Error, "没能改名", ex.Message);
        }
    }

    [RelayCommand]
    private async Task DeleteListAsync(AssetListViewModel? list)
    {
        list ??= ActiveList;
        if (list is null) return;
        // The message depends on the card count. With 1234 cards, N0 renders the number as 1,234
        // inside the sentence telling the user the assets stay in 我的素材.
        var message = list.Count == 0
            ? "这个清单是空的。"
            : $"清单里的 {list.Count:N0} 个素材不会被删，还在“我的素材”里，只是不再归到这个清单。";
        if (!await _dialogs.ConfirmAsync("删除清单“" + list.Name + "”？", message, "删除", "取消"))
            return;
        try
        {
            await Task.Run(() => _store.DeleteListAsync(list.Model));
        }
        catch (Exception ex)
        {
            ShowStatus(InfoBarSeverity.Error, "没能删除清单", ex.Message);
            return;
        }
        // The list leaves the collection only after the store delete succeeds. If it was the
        // active list, the view drops back to the All filter.
        Lists.Remove(list);
        OnPropertyChanged(nameof(HasLists));
        if (ActiveList == list)
        {
            ActiveList = null;
            Filter = AssetFilter.All;
        }
        RefreshSelectedLists();
        // list.Name is still readable here because the removed view model object keeps its data.
        ShowStatus(InfoBarSeverity.Informational, "已删除清单“" + list.Name + "”", "里面的素材都还在“我的素材”里。");
    }

    public void BeginCardDrag(IReadOnlyList<AssetItemViewModel> items)
    {
        foreach (var list in Lists)
        {
            // Example: 3 dragged cards with 2 already in a list gives IsDragFull false and the
            // note 已有 2 个. All 3 inside gives 已经在里面, and none inside shows the list's own count.
            // An empty drag never counts as full.
            var inside = items.Count(list.Contains);
            list.IsDragFull = items.Count > 0 && inside == items.Count;
            list.DragNote = list.IsDragFull ? "已经在里面"
                : inside > 0 ? $"已有 {inside:N0} 个"
                : $"{list.Count:N0} 个";
        }
        CardDragText = items.Count == 1
            ? "拖到一个清单上松手，把“" + items[0].Title + "”放进去。"
            : $"拖到一个清单上松手，把这 {items.Count:N0} 个素材一起放进去。";
        IsCardDragging = true;
    }

    public void EndCardDrag()
    {
        IsCardDragging = false;
    }

    public async Task DropOnListAsync(AssetListViewModel? list, IReadOnlyList<AssetItemViewModel> items)
    {
        // A null target means the drop asks for a new list first. If that is cancelled, list stays
        // null and nothing is added.
        if (items.Count == 0) return;
        list ??= await AskNewListAsync();
        if (list is not null)
            await AddToListAsync(list, items.ToList(), true);
    }

    [RelayCommand]
    private async Task ToggleSelectedInListAsync(AssetListViewModel? list)
    {
        if (list is null || Selected is null) return;
        // Toggles one list's membership for the selected card only, ignoring any multi-selection.
        if (list.Contains(Selected))
            await RemoveFromListAsync(list, [Selected]);
        else
            await AddToListAsync(list, [Selected], false);
    }

    [RelayCommand]
    private Task RemoveSelectedFromListAsync(AssetListViewModel? list)
    {
        if (list is not null && Selected is not null)
            return RemoveFromListAsync(list, [Selected]);
        return Task.CompletedTask;
    }

    [RelayCommand]
    private async Task AddToNewListAsync()
    {
        var items = CurrentTargets();
        if (items.Count == 0) return;
        var list = await AskNewListAsync();
        if (list is not null)
            await AddToListAsync(list, items, false);
    }

    [RelayCommand]
    private Task AddMultiToListAsync(AssetListViewModel? list)
    {
        if (list is not null)
            return AddToListAsync(list, CurrentTargets(), false);
        return Task.CompletedTask;
    }

    [RelayCommand]
    private Task RemoveMultiFromActiveListAsync()
    {
        if (ActiveList is not null)
            return RemoveFromListAsync(ActiveList, CurrentTargets());
        return Task.CompletedTask;
    }

    private List<AssetItemViewModel> CurrentTargets()
    {
        // With zero or one multi-selected cards, only Selected is used. Larger selections are
        // copied so later selection changes do not alter the batch.
        if (_multiSelection.Count <= 1)
        {
            if (Selected is not null)
                return [Selected];
            return [];
        }
        return _multiSelection.ToList();
    }

    private async Task AddToListAsync(AssetListViewModel list, List<AssetItemViewModel> items, bool announce = false)
    {
        if (items.Count == 0) return;
        int added;
        try
        {
            // Ids are collected on the calling thread so the worker only receives plain strings.
            var ids = items.Select(i => i.Id).ToList();
            // added is the count the store reports as newly added, used below to tell new cards
            // from ones already present.
            added = await Task.Run(() => _store.AddToListAsync(list.Model, ids));
        }
        catch (Exception ex)
        {
            ShowStatus(InfoBarSeverity.Error, "没能加到清单", ex.Message);
            return;
        }
        AfterListChanged(list);
        // A single card gets a message only when announce is true, as for drag-and-drop.
        // Multi-card adds always report; for example, 5 cards with added 3 gives 新加了 3 个，另外 2
        // 个本来就在里面.
        if (items.Count == 1 && announce)
        {
            if (added > 0)
                ShowStatus(InfoBarSeverity.Success, "已加到“" + list.Name + "”",
                    $"“{items[0].Title}”，清单里现在有 {list.Count:N0} 个素材。");
            else
                ShowStatus(InfoBarSeverity.Informational, $"“{items[0].Title}”本来就在“{list.Name}”里", "");
        }
        else if (items.Count > 1)
        {
            var already = items.Count - added;
            ShowStatus(InfoBarSeverity.Success, "已加到“" + list.Name + "”",
                already > 0 ? $"新加了 {added:N0} 个，另外 {already:N0} 个本来就在里面。" : $"加了 {added:N0} 个素材。");
        }
    }

    private async Task RemoveFromListAsync(AssetListViewModel list, List<AssetItemViewModel> items)
    {
        if (items.Count == 0) return;
        try
        {
            var ids = items.Select(i => i.Id).ToList();
            await Task.Run(() => _store.RemoveManyAsync(ids, list.Model));
        }
        catch (Exception ex)
        {
            ShowStatus(InfoBarSeverity.Error, "没能从清单里拿掉", ex.Message);
            return;
        }
        AfterListChanged(list);
        // The view is refiltered only while this exact list is being shown, so removed cards
        // disappear. A multi-card removal also asks the view to clear its multi-selection.
        if (Filter == AssetFilter.List && ActiveList == list)
        {
            ApplyFilter();
            if (items.Count > 1)
                ClearMultiSelectionRequested?.Invoke();
        }
        // Single-card removals show no status message.
        if (items.Count > 1)
            ShowStatus(InfoBarSeverity.Informational, $"已从“{list.Name}”里拿掉 {items.Count:N0} 个", "素材都还在“我的素材”里。");
    }

    /// <summary>
    /// Shared follow-up after any add or remove: refresh the list's own counts, the chip count, and
    /// which lists contain the selected card.
    /// </summary>
    private void AfterListChanged(AssetListViewModel list)
    {
        list.Refresh();
        OnPropertyChanged(nameof(ListChipCount));
        RefreshSelectedLists();
    }

    /// <summary>
    /// Edits the in-memory list models only, with no store call. The ids are materialised once
    /// because they are enumerated again for every list.
    /// </summary>
    private void ForgetInLists(IEnumerable<string> cardIds)
    {
        var ids = cardIds.ToList();
        foreach (var list in Lists)
        {
            foreach (var id in ids)
                list.Model.CardIds.Remove(id);
            list.Refresh();
        }
        OnPropertyChanged(nameof(ListChipCount));
        RefreshSelectedLists();
    }

    /// <summary>
    /// Rebuilt from scratch each time. It ends up empty when nothing is selected.
    /// </summary>
    private void RefreshSelectedLists()
    {
        SelectedLists.Clear();
        if (Selected is not null)
        {
            foreach (var list in Lists.Where(l => l.Contains(Selected)))
                SelectedLists.Add(list);
        }
        OnPropertyChanged(nameof(HasSelectedLists));
    }

    public bool HasWatchedFolders => WatchedFolders.Count > 0;

    public bool ShowWatchHint => WatchNewCount > 0;

    private void InitWatch(WatchedFolderMonitor watch)
    {
        _watch = watch;
        // Each Changed event rebuilds the folder rows and the new-item hint.
        _watch.Changed += (_, _) => UpdateWatch();
        // Called once directly so the rows and hint are filled before the first Changed event.
        UpdateWatch();
    }

    private void UpdateWatch()
    {
        var folders = _watch.Folders;
        WatchedFolders.Clear();
        foreach (var folder in folders)
            WatchedFolders.Add(new WatchedFolderRow(folder));
        OnPropertyChanged(nameof(HasWatchedFolders));
        // Example: one folder holding 5 new items gives 「name」里来了 5 个新素材： followed by the first
        // three display names and 等. New items spread over two or more folders use 监视的文件夹里
        // instead.
        var withNew = folders.Where(f => f.New.Count > 0).ToList();
        var newItems = withNew.SelectMany(f => f.New).ToList();
        WatchNewCount = newItems.Count;
        if (newItems.Count == 0)
        {
            WatchHintText = "";
            return;
        }
        var names = string.Join("、", newItems.Take(3).Select(DisplayName));
        var more = newItems.Count > 3 ? " 等" : "";
        var where = withNew.Count == 1 ? "「" + withNew[0].Name + "」里" : "监视的文件夹里";
        WatchHintText = $"{where}来了 {newItems.Count} 个新素材：{names}{more}";
    }

    private static string DisplayName(string path)
    {
        // Trailing separators are trimmed so a folder path ending in a slash still yields its last
        // segment. Folders keep their full name, while files lose the extension, so a path ending
        // tree.zip displays as tree.
        var name = Path.GetFileName(path.TrimEnd('\\', '/'));
        return Directory.Exists(path) ? name : Path.GetFileNameWithoutExtension(name);
    }

    [RelayCommand]
    private async Task AddWatchedFolderAsync()
    {
        var folders = _dialogs.PickFolders("选择要监视的文件夹（例如浏览器的下载文件夹）");
        if (folders.Count == 0) return;
        var toRecognize = new List<string>();
        foreach (var folder in folders)
        {
            var fileName = Path.GetFileName(folder.TrimEnd('\\', '/'));
            // Falls back to the full path when no file-name part remains after trimming.
            var name = string.IsNullOrEmpty(fileName) ? folder : fileName;
            ShowStatus(InfoBarSeverity.Informational, "正在看「" + name + "」里有什么…", "只看文件名和压缩包里的文件清单，很快就好。");
            WatchedScanResult preview;
            try
            {
                // InvalidOperationException messages are shown to the user as-is. Any other
                // failure is logged and replaced with a generic permission message; either way the
                // loop moves on to the next folder.
                preview = await _watch.PreviewAsync(folder, CancellationToken.None);
            }
            catch (InvalidOperationException ex)
            {
                ShowStatus(InfoBarSeverity.Warning, "不能监视「" + name + "」", ex.Message);
                continue;
            }
            catch (Exception ex)
            {
                App.WriteErrorLog(ex);
                ShowStatus(InfoBarSeverity.Warning, "不能监视「" + name + "」", "读不了这个文件夹，可能没有权限。");
                continue;
            }
            // With no new assets found, the folder is added with only NotAssets as its second
            // argument and no question is asked.
            if (preview.New.Count == 0)
            {
                _watch.Add(folder, preview.NotAssets);
                ShowStatus(InfoBarSeverity.Success, "开始监视「" + name + "」", "以后放进来的新素材会在这里提醒你，点「识别」才开始识别。");
                continue;
            }
            var choice = await _dialogs.ChooseAsync("监视「" + name + "」",
                $"这个文件夹里已经有 {preview.New.Count} 个素材不在“我的素材”里。\n\n要现在识别吗？以后再放进来的新素材，会在“我的素材”顶上提醒你。",
                "现在识别", "只看以后新加的", "取消");
            if (choice == DialogChoice.Cancel) continue;
            // Both non-cancel choices register the folder with the new entries included alongside
            // NotAssets. Only the primary choice also queues them for recognition.
            _watch.Add(folder, preview.NotAssets.Concat(preview.New));
            if (choice == DialogChoice.Primary)
                toRecognize.AddRange(preview.New);
            else
                ShowStatus(InfoBarSeverity.Success, "开始监视「" + name + "」", "以后放进来的新素材会在这里提醒你，点「识别」才开始识别。");
        }
        // Recognition runs once, after the loop, for the new items of every folder where 现在识别 was
        // chosen.
        if (toRecognize.Count > 0)
            await RecognizeAsync(toRecognize);
    }

    [RelayCommand]
    private void RemoveWatchedFolder(WatchedFolderRow? row)
    {
        if (row is null) return;
        _watch.Remove(row.Path);
        ShowStatus(InfoBarSeverity.Informational, "不再监视「" + row.Name + "」", "文件夹里的东西都没动，已经在“我的素材”里的素材也照旧。");
    }

    [RelayCommand]
    private void OpenWatchedFolder(WatchedFolderRow? row)
    {
        if (row is not null && !row.IsMissing)
            _dialogs.OpenFolder(row.Path);
    }

    [RelayCommand]
    private async Task RecognizeWatchedAsync()
    {
        var items = _watch.NewItems;
        // The current new items are marked seen before recognition starts, so the hint is updated
        // even if recognition takes a while.
        _watch.MarkSeen(items.ToList());
        if (items.Count > 0)
            await RecognizeAsync(items);
    }

    [RelayCommand]
    private void IgnoreWatched()
    {
        // Marks the new items seen without recognizing them.
        _watch.MarkSeen(_watch.NewItems.ToList());
    }

    private async Task RecognizeAsync(IReadOnlyList<string> paths)
    {
        // Joins the running batch or starts one if idle. The paths pass through FilterPlacesAsync
        // before being enqueued.
        StartBatchIfIdle();
        IsIntaking = true;
        Enqueue(await FilterPlacesAsync(paths.ToList()), false);
        // When filtering leaves nothing queued and no intake is running, the batch is finished at
        // once instead of starting the queue.
        if (_queue.Count == 0 && !_intakeRunning)
        {
            FinishBatch(false);
            return;
        }
        await RunQueueAsync();
    }
}
