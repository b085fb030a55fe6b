/*
 * Backs a command palette: one search box that, once opened, loads the user's projects and assets
 * and searches them together with fixed feature and page entries, filling Results with grouped,
 * ranked rows. OpenAsync resets the query, shows a first view at once, then loads projects and
 * assets asynchronously. A shared counter, _openVersion, lets it drop any load that finishes after
 * the palette was closed or reopened; Close bumps the same counter. Refresh runs on every Query
 * change and after each load step, and rebuilds the list from the cached project and asset items
 * plus freshly built feature and page items. ExecuteAsync closes the palette first, then runs the
 * chosen item's primary or alternate action, which mostly hands a target to another view model and
 * navigates.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroLio.App.Controls;
using BraroLio.App.Services;
using BraroLio.App.ViewModels.Pages;
using BraroLio.App.Views.Pages;
using BraroLio.Core.ErrorDoctor;
using BraroLio.Core.Library;
using BraroLio.Core.Projects;
using BraroLio.Core.Search;
using BraroLio.Core.Services;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.ObjectModel;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace BraroLio.App.ViewModels;

/// <summary>文档 15：灵感随手搜的内容源，一个超级搜索框统一搜项目和功能。</summary>
public sealed partial class CommandPaletteViewModel : ObservableObject
{
    /// <summary>文档 15-15.2：结果分组与每组上限。</summary>
    private const int ProjectLimit = 6;
    /// <summary>
    /// RecentLimit caps project rows only for an empty query. ProjectLimit and AssetLimit cap their
    /// groups only when a query is set. DoctorLimit is the number of matches asked from the
    /// error-doctor matcher.
    /// </summary>
    private const int RecentLimit = 5;
    private const int AssetLimit = 6;
    private const int DoctorLimit = 3;
    /// <summary>
    /// These strings are both display headers and keys: Refresh compares Group against them to
    /// apply limits and groups rows by them to rank. Some are also reused as search keywords, so
    /// renaming one changes display, ranking and matching together.
    /// </summary>
    private const string GroupRecent = "最近项目";
    private const string GroupCommon = "常用功能";
    private const string GroupProjects = "项目";
    private const string GroupAssets = "素材";
    private const string GroupErrorDoctor = "报错医生";
    private const string GroupFeatures = "功能";
    private const string GroupPages = "页面";
    /// <summary>
    /// The same key goes to both TrackOpen and TrackRun, so opens and runs are counted under one
    /// feature name.
    /// </summary>
    private const string UsageKey = "app.command_palette";

    private readonly ProjectStore _store;
    private readonly INavigationService _navigation;
    private readonly ProjectsViewModel _projects;
    private readonly CacheCleanupViewModel _cleanup;
    private readonly AppThemeService _theme;
    private readonly IDialogService _dialogs;
    private readonly AssetLibraryViewModel _assets;
    private readonly ErrorDoctorViewModel _errorDoctor;
    private readonly AppUpdateCoordinator _updates;
    private readonly FeatureUsageTracker _usage;
    /// <summary>
    /// Passed to every SearchText.Score call, so synonym expansion applies to all item kinds alike.
    /// </summary>
    private readonly SearchSynonyms _synonyms = SearchSynonyms.Default;
    /// <summary>
    /// Bumped by every open and every close. An async continuation in OpenAsync compares its
    /// captured value to this to tell whether its results are stale.
    /// </summary>
    private int _openVersion;

    /// <summary>是否在搜索结果里列出“发现”页面。可写，外壳自己要改。</summary>
    public bool IsDiscoverEnabled { get; set; } = true;

    /// <summary>
    /// The generated IsOpen property is set true by OpenAsync and false by Close; OpenAsync also
    /// reads it after each await.
    /// </summary>
    [ObservableProperty]
    private bool _isOpen;

    /// <summary>搜索结果；项目和素材条目在弹开时各建一次，之后每次搜索复用。</summary>
    public ObservableCollection<PaletteItem> Results { get; } = [];
    /// <summary>
    /// Filled by OpenAsync and only read by Refresh. Until a new load replaces them, both lists
    /// keep the previous open's items, so the first Refresh after opening can show those.
    /// </summary>
    private List<PaletteItem> _projectItems = [];
    private List<PaletteItem> _assetItems = [];

    /// <summary>
    /// Changing the selection also raises change notices for the three hint properties, which read
    /// from it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PrimaryHint), nameof(AltHint), nameof(HasAltHint))]
    private PaletteItem? _selectedItem;

    /// <summary>
    /// True only when a non-blank query produced no rows; see the end of Refresh.
    /// </summary>
    [ObservableProperty]
    private bool _showNoResult;

    /// <summary>
    /// Setting Query runs Refresh synchronously through OnQueryChanged.
    /// </summary>
    [ObservableProperty]
    private string _query = "";

    [ObservableProperty]
    private string _noResultText = "";

    /// <summary>
    /// Only stores the injected services; no loading happens until OpenAsync.
    /// </summary>
    public CommandPaletteViewModel(ProjectStore store, INavigationService navigation,
        ProjectsViewModel projects, CacheCleanupViewModel cleanup, AppThemeService theme, IDialogService dialogs,
        AssetLibraryViewModel assets, ErrorDoctorViewModel errorDoctor, AppUpdateCoordinator updates,
        FeatureUsageTracker usage)
    {
        _assets = assets;
        _errorDoctor = errorDoctor;
        _updates = updates;
        _usage = usage;
        _store = store;
        _navigation = navigation;
        _projects = projects;
        _cleanup = cleanup;
        _theme = theme;
        _dialogs = dialogs;
    }

    /// <summary>文档 15-15.2：两个动作的提示文字。纯计算，绑定。</summary>
    public string PrimaryHint => SelectedItem?.PrimaryHint ?? "执行";
    /// <summary>
    /// AltHint is empty when nothing is selected.
    /// </summary>
    public string AltHint => SelectedItem?.AltHint ?? "";
    /// <summary>
    /// True whenever the selected item has a non-null AltHint, even an empty one. Feature and page
    /// items set none, so only project and asset rows show a second action.
    /// </summary>
    public bool HasAltHint => SelectedItem?.AltHint != null;

    /// <summary>
    /// The generated setter calls this only when the value actually changes, so assigning "" to an
    /// already empty Query does not refresh.
    /// </summary>
    partial void OnQueryChanged(string value) => Refresh();

    /// <summary>文档 15-15.4：弹开。复用条目源每次弹开重建，没有跨次状态要记。</summary>
    public async Task OpenAsync()
    {
        // Captured before any await; compared after each await to detect a close or a newer open.
        var version = ++_openVersion;
        // May not trigger Refresh if the query was already empty, which is why Refresh is also
        // called explicitly below.
        Query = "";
        IsOpen = true;
        _usage.TrackOpen(UsageKey);
        // Shows the empty-query view at once, before the store returns.
        Refresh();
        IReadOnlyList<GameProject> projects;
        // A failing store read is treated as no projects, so the palette still works with features
        // and pages.
        try { projects = await _store.GetAllAsync(); }
        catch { projects = []; }
        // Example: open (version 1), close (2), open again (3); the first load returns, sees 1 ≠
        // 3, and leaves the lists untouched.
        if (version != _openVersion || !IsOpen) return;
        _projectItems = projects.Select(CreateProjectItem).ToList();
        Refresh();
        // Assets load after projects, so project rows can appear first. A failure here is
        // swallowed and leaves the previous asset items in place.
        try
        {
            var assets = await _assets.GetAllAsync();
            if (version != _openVersion || !IsOpen) return;
            _assetItems = assets.Select(CreateAssetItem).ToList();
            Refresh();
        }
        catch { }
    }

    /// <summary>文档 15-15.5：记下这次关闭是不是"执行了一条"。外壳读它决定有没有没说完的话要进未发出。</summary>
    public bool ClosedByExecute { get; private set; }

    /// <summary>
    /// Public close, for dismissals; the shell sees ClosedByExecute as false.
    /// </summary>
    public void Close() => Close(executed: false);

    private void Close(bool executed)
    {
        // Set before IsOpen changes, so anything reacting to IsOpen already sees the right value.
        ClosedByExecute = executed;
        IsOpen = false;
        // 文档 20-20.2：关闭后立出的结果、尚未算完的候选都作废。
        _openVersion++;
    }

    // 文档 15-15.3：搜索。内存里一次的事，不落库；排序规则写在 75。
    private void Refresh()
    {
        // Features are rebuilt on every call because the theme item's icon and title depend on the
        // current theme. Pages are rebuilt because of IsDiscoverEnabled.
        var functions = CreateFeatureItems();
        var pages = CreatePageItems();
        List<PaletteItem> merged;
        // With a blank query, shows up to RecentLimit projects in store order, passed through
        // WithGroup under the recent heading, followed by the common features. Assets and pages
        // are not listed.
        if (string.IsNullOrWhiteSpace(Query))
        {
            merged = _projectItems.Take(RecentLimit).Select(p => p.WithGroup(GroupRecent)).ToList();
            merged.AddRange(functions.Where(f => f.IsCommon).Select(f => f.WithGroup(GroupCommon)));
        }
        else
        {
            // Order is the item's position in the concatenation (projects, assets, features,
            // pages) and breaks score ties in both sorts below.
            var scored = new List<(PaletteItem Item, int Score, int Order)>();
            var order = 0;
            foreach (var item in _projectItems.Concat(_assetItems).Concat(functions).Concat(pages))
            {
                var score = SearchText.Score(Query, item.Entry, _synonyms);
                if (score > 0) scored.Add((item, score, order));
                // Order advances for unmatched items too, so it always reflects source position.
                order++;
            }
            // Error-doctor matching runs only for queries with at least two characters after
            // trimming.
            if (Query.Trim().Length >= 2)
            {
                var diagnosis = ErrorDoctorCatalog.CurrentMatcher.Diagnose(Query, null, DoctorLimit);
                // Skipped when the matcher fell back, so only real matches are listed.
                if (!diagnosis.UsedFallback)
                {
                    foreach (var match in diagnosis.Matches)
                    {
                        // Only an engine equal to "unreal", ignoring case, shows as UE; any other
                        // value shows as Unity.
                        var engine = match.Rule.Engine.Equals("unreal", StringComparison.OrdinalIgnoreCase) ? "UE" : "Unity";
                        // Captured now, because Query can change before Run is invoked; the doctor
                        // page receives the text that produced this match.
                        var targetQuery = Query.Trim();
                        var item = new PaletteItem
                        {
                            Group = GroupErrorDoctor,
                            Title = match.Rule.Title,
                            Subtitle = engine + " · " + match.Rule.Category,
                            Symbol = SymbolRegular.BookExclamationMark24,
                            Badge = "常见报错",
                            Entry = new SearchEntry(match.Rule.Title, match.Rule.Aliases, [match.Rule.Id, match.Rule.Category]),
                            PrimaryHint = "在报错医生查看解决办法",
                            Run = () =>
                            {
                                _errorDoctor.OpenSearch(targetQuery, null);
                                _navigation.Navigate(typeof(ErrorDoctorPage));
                                return Task.CompletedTask;
                            }
                        };
                        // The matcher's score is clamped into 30..120 so it competes with search
                        // scores. For example, 200 becomes 120 and 10 becomes 30. Order keeps
                        // counting past the other items, so these rows lose ties.
                        scored.Add((item, Math.Clamp(match.Score, 30, 120), order++));
                    }
                }
            }
            // The two counters are mutated inside the Where predicates. Because the filtering runs
            // after sorting by score, each one counts its group's rows from best to worst. ToList
            // enumerates once, so the first six projects and first six assets by score survive.
            var project = 0;
            var asset = 0;
            scored = scored.OrderByDescending(x => x.Score).ThenBy(x => x.Order)
                .Where(x => x.Item.Group != GroupProjects || ++project <= ProjectLimit)
                .Where(x => x.Item.Group != GroupAssets || ++asset <= AssetLimit).ToList();
            // Each group is ranked by its best score, with ties going to its earliest Order.
            // Example: projects best 80 and features best 100 gives features rank 0 and projects
            // rank 1.
            var groupRank = scored.GroupBy(x => x.Item.Group)
                .Select(g => (Group: g.Key, Score: g.Max(x => x.Score), Order: g.Min(x => x.Order)))
                .OrderByDescending(g => g.Score).ThenBy(g => g.Order).Select((g, rank) => (g.Group, rank))
                .ToDictionary(g => g.Group, g => g.rank);
            // Sorting by group rank first keeps each group contiguous; within a group, rows go by
            // score and then source position.
            merged = scored.OrderBy(x => groupRank[x.Item.Group]).ThenByDescending(x => x.Score)
                .ThenBy(x => x.Order).Select(x => x.Item).ToList();
        }
        // Results is cleared and refilled item by item, so bound views get one notice per row.
        Results.Clear();
        foreach (var item in merged) Results.Add(item);
        // Selects the first row, or null when the list is empty, which also resets the hints.
        SelectedItem = Results.FirstOrDefault();
        ShowNoResult = Results.Count == 0 && !string.IsNullOrWhiteSpace(Query);
        // Updated on every refresh; it is only shown when ShowNoResult is true.
        NoResultText = $"没有找到“{Query.Trim()}”";
    }

    /// <summary>文档 15-15.4：上下移动选中行，到底回绕。</summary>
    public void MoveSelection(int delta)
    {
        // Nothing to move when the list is empty.
        if (Results.Count == 0) return;
        var index = SelectedItem is null ? -1 : Results.IndexOf(SelectedItem);
        // With no current selection, moving down picks the first row and moving up picks the last.
        // Otherwise the index wraps; with 5 rows, index 4 and delta 1 gives (4+1+5)%5 = 0, and
        // index 0 and delta -1 gives 4.
        index = index < 0 ? (delta > 0 ? 0 : Results.Count - 1) : (index + delta + Results.Count) % Results.Count;
        SelectedItem = Results[index];
    }

    /// <summary>
    /// Generated command for the primary action; it goes through the same path as ExecuteAsync.
    /// </summary>
    [RelayCommand]
    private Task Execute(PaletteItem? item) => ExecuteAsync(item, false);

    /// <summary>
    /// Generated command for the alternate action; it falls back to the primary action when the
    /// item has no RunAlt.
    /// </summary>
    [RelayCommand]
    private Task ExecuteAlt(PaletteItem? item) => ExecuteAsync(item, true);

    /// <summary>文档 15-15.6：唯一执行入口，Enter 和第二，文档 15-15.4：动作区。</summary>
    public async Task ExecuteAsync(PaletteItem? item, bool alt = false)
    {
        // When no item is passed, the current selection is used; with neither, nothing happens.
        item ??= SelectedItem;
        if (item is null) return;
        // Uses RunAlt only when alt is requested and the item has one.
        var build = alt && item.RunAlt is not null ? item.RunAlt : item.Run;
        // Counted as a successful run before the action executes, whatever its outcome.
        _usage.TrackRun(UsageKey, "ok");
        // Closing first bumps _openVersion, so pending loads from OpenAsync are discarded before
        // the action navigates away.
        Close(executed: true);
        // Any exception from the action propagates to the caller.
        await build();
    }

    private PaletteItem CreateProjectItem(GameProject project)
    {
        // Badge mapping compares exact lowercase strings; any other engine shows "?".
        var engine = project.Engine == "unity" ? "Unity" : project.Engine == "unreal" ? "UE" : "?";
        // Without a version, the display name is used. An unreal version starting with '{' shows
        // as the source-build label. Otherwise a prefix is joined to the version, e.g. unreal with
        // "5.3" gives "UE 5.3".
        var meta = string.IsNullOrWhiteSpace(project.EngineVersion) ? project.EngineDisplayName
            : project.Engine == "unreal" && project.EngineVersion.StartsWith('{') ? "UE 源码版"
            : (project.Engine == "unreal" ? "UE" : project.EngineDisplayName) + " " + project.EngineVersion;
        // These extras become search keywords. Unreal projects also get both the Chinese and
        // English engine names, so either spelling matches.
        var extras = new List<string> { project.EngineDisplayName, engine };
        if (project.Engine == "unreal") { extras.Add("虚幻"); extras.Add("unreal"); }
        if (!string.IsNullOrWhiteSpace(project.EngineVersion)) extras.Add(project.EngineVersion);
        // The pipeline is added as a keyword only when TextOf returns text.
        var pipeline = PipelineTag.TextOf(project.RenderPipeline);
        if (pipeline != null) extras.Add(pipeline);
        // A null Note is replaced with "" in the entry's third field. Run and RunAlt capture
        // project.Id, not the object, for the later request.
        return new PaletteItem
        {
            Group = GroupProjects,
            Title = project.Name,
            Subtitle = meta + " · " + project.Path,
            EngineBadge = engine,
            RenderPipeline = project.RenderPipeline,
            IsPinned = project.IsPinned,
            Entry = new SearchEntry(project.Name, extras, [project.Path, project.Note ?? ""]),
            PrimaryHint = "在“我的项目”里查看",
            AltHint = "用编辑器打开",
            Run = () => ShowProject(project.Id, false),
            RunAlt = () => ShowProject(project.Id, true)
        };
    }

    /// <summary>文档 15-15.6：项目的第二动作是动作区，唯一需要额外说一言的场景。</summary>
    private Task ShowProject(string projectId, bool open)
    {
        // The selection request is queued on the projects view model before navigating; the open
        // flag is true only for the alternate action.
        _projects.RequestSelect(projectId, open);
        _navigation.Navigate(typeof(ProjectsPage));
        return Task.CompletedTask;
    }

    /// <summary>文档 15-15.3：素材条目，源字段与"我的素材"同一份查询结果被筛出的，不另读盘。</summary>
    private PaletteItem CreateAssetItem(AssetItemViewModel asset)
    {
        // Keywords start with the asset's tags plus the assets group name, so typing that word
        // matches every asset.
        var extras = new List<string>(asset.Tags) { GroupAssets };
        if (asset.HasTypeText) extras.Add(asset.TypeText);
        if (asset.HasEngineBadge) extras.Add(asset.EngineBadge);
        if (!string.IsNullOrWhiteSpace(asset.Publisher)) extras.Add(asset.Publisher);
        extras.AddRange(asset.Card.PrimaryEnTags);
        var pipeline = PipelineTag.TextOf(asset.Pipeline);
        if (pipeline != null) extras.Add(pipeline);
        var license = AssetLicenses.Find(asset.Extras.License);
        if (license is not null) extras.Add(license.Label);
        if (!string.IsNullOrWhiteSpace(asset.LicenseAuthor)) extras.Add(asset.LicenseAuthor);
        // Empty parts are skipped, so "UE", "" and "12 MB" join to "UE · 12 MB".
        var meta = string.Join(" · ", new[] { asset.EngineBadge, asset.TypeText, asset.SizeText }.Where(s => s.Length > 0));
        return new PaletteItem
        {
            Group = GroupAssets,
            Title = asset.Title,
            Subtitle = meta,
            Symbol = asset.PlaceholderSymbol,
            RenderPipeline = asset.Pipeline,
            Entry = new SearchEntry(asset.Title, extras, [asset.Card.OriginalFileName, asset.Note]),
            PrimaryHint = "在“我的素材”里查看",
            AltHint = "在文件夹中显示",
            Run = () =>
            {
                _assets.RequestSelect(asset.Id);
                _navigation.Navigate(typeof(AssetLibraryPage));
                return Task.CompletedTask;
            },
            RunAlt = () =>
            {
                // 打不开文件夹时退回定位到卡片本身。
                if (!_dialogs.Reveal(asset.RevealPath.Replace('/', Path.DirectorySeparatorChar)))
                {
                    // Same steps as the primary action.
                    _assets.RequestSelect(asset.Id);
                    _navigation.Navigate(typeof(AssetLibraryPage));
                }
                return Task.CompletedTask;
            }
        };
    }

    /// <summary>先跳到“我的素材”，再执行对应命令。</summary>
    private async Task RunAssetsCommandAsync(IAsyncRelayCommand command)
    {
        // Navigates before running, so the page is showing while the command works. If CanExecute
        // is false, only the navigation happens.
        _navigation.Navigate(typeof(AssetLibraryPage));
        if (command.CanExecute(null)) await command.ExecuteAsync(null);
    }

    /// <summary>文档 15-15.3：功能条目，每次刷新按当前主题重建。</summary>
    private List<PaletteItem> CreateFeatureItems()
    {
        // The theme item offers the opposite theme: in Dark it offers Light, and in any other mode
        // it offers Dark.
        var toLight = _theme.Current == AppThemeMode.Dark;
        // Built fresh on each call. This order is the tie-break order in search and the order of
        // the four common items shown for an empty query.
        return
        [
            Feature(SymbolRegular.ArrowSync24, "清理缓存", "所有项目的 Library、DerivedDataCache 等，删除走回收站",
                ["释放硬盘空间", "缓存", "Library", "Temp",
                    "DerivedDataCache", "Intermediate", "VaultCache", "DDC"],
                () => { _cleanup.Prepare(null); NavigationHierarchy.NavigateWithParent(_navigation, typeof(ToolboxPage), typeof(CacheCleanupPage)); return Task.CompletedTask; },
                common: true),
            Feature(SymbolRegular.BoxMultiple24, "导入前体检", "导入素材包之前先看会不会变粉、冲突、缺包，再一键导入",
                ["导入", "体检", "导入素材包", "unitypackage",
                    "导入到项目", "检查素材包"],
                () => { App.Services.GetRequiredService<ImportCheckViewModel>().Prepare(null, null, null); NavigationHierarchy.NavigateWithParent(_navigation, typeof(ToolboxPage), typeof(ImportCheckPage)); return Task.CompletedTask; }),
            Feature(SymbolRegular.PaintBucket24, "修复粉色材质", "扫描并一键替换粉了的 Unity 材质着色器，先备后改、可还原",
                ["粉色", "紫红色", "材质变粉", "修粉", "Shader",
                    "着色器", "URP", "Built-in", "Pink", "Material"],
                () => { App.Services.GetRequiredService<MaterialRepairViewModel>().Prepare(null); NavigationHierarchy.NavigateWithParent(_navigation, typeof(ToolboxPage), typeof(MaterialRepairPage)); return Task.CompletedTask; }),
            Feature(SymbolRegular.ArrowSwap24, "切换渲染管线", "在 Unity 内置管线与 URP 间一键切换并预览受影响材质",
                ["管线", "渲染管线", "URP", "Built-in",
                    "内置管线", "Pipeline", "Render Pipeline"],
                () => { App.Services.GetRequiredService<PipelineSwitchViewModel>().Prepare(null); NavigationHierarchy.NavigateWithParent(_navigation, typeof(ToolboxPage), typeof(PipelineSwitchPage)); return Task.CompletedTask; }),
            Feature(SymbolRegular.ImageMultiple24, "贴图批量处理", "批量改尺寸、对齐引擎标准尺寸、改格式（PNG/JPG/TGA/BMP）与压缩体积",
                ["贴图", "改尺寸", "缩小", "压缩", "改格式",
                    "2的幂", "POT", "PNG", "JPG", "TGA", "BMP"],
                () => { NavigationHierarchy.NavigateWithParent(_navigation, typeof(ToolboxPage), typeof(TextureBatchPage)); return Task.CompletedTask; }),
            Feature(SymbolRegular.ArrowSwap24, "法线贴图翻转", "模型凹凸反了时用：一键在 UE（DirectX）与 Unity（OpenGL）法线间互转",
                ["法线", "法线反了", "凹凸反了", "绿通道", "DirectX", "OpenGL", "DX", "GL", "normal"],
                () => { NavigationHierarchy.NavigateWithParent(_navigation, typeof(ToolboxPage), typeof(NormalFlipPage)); return Task.CompletedTask; }),
            Feature(SymbolRegular.ArrowRepeatAll24, "PBR 通道打包与互转", "合并或拆分 PBR 通道贴图，支持 Unity 与 UE 贴图及粗糙度/光滑度互转",
                ["PBR", "ORM", "Mask Map", "MaskMap", "通道打包", "通道拆分", "通道互转",
                    "合图", "拆图", "粗糙度", "光滑度", "粗糙转光滑", "光滑转粗糙",
                    "金属度", "AO", "Roughness", "Smoothness", "Metallic",
                    "UE转Unity", "Unity转UE"],
                () => { NavigationHierarchy.NavigateWithParent(_navigation, typeof(ToolboxPage), typeof(PbrChannelPage)); return Task.CompletedTask; }),
            Feature(SymbolRegular.VehicleSubway24, "一张图生成 PBR", "从单张材质图生成高度、法线、AO、粗糙度与四方连续无缝图",
                ["单图生成PBR", "一张图生成PBR", "生成法线", "生成高度图", "生成AO",
                    "生成粗糙度", "四方连续", "无缝贴图", "Materialize", "照片转贴图", "PBR"],
                () => { NavigationHierarchy.NavigateWithParent(_navigation, typeof(ToolboxPage), typeof(SingleImagePbrPage)); return Task.CompletedTask; }),
            Feature(SymbolRegular.TextFont24, "TMP 中文字符集", "扫项目文本与配置表，合并 3500 常用字，导出给 Unity TMP 用的字符文件",
                ["TMP", "TextMeshPro", "中文字符集", "字符集", "字体", "缺字", "方块", "口口", "3500", "常用字", "字库"],
                () => { NavigationHierarchy.NavigateWithParent(_navigation, typeof(ToolboxPage), typeof(TmpCharsetPage)); return Task.CompletedTask; }),
            Feature(SymbolRegular.AppGeneric24, "应用图标生成", "1 张高清图生成 Windows 多尺寸 .ico、安卓自适应与苹果 iOS 全套图标",
                ["图标", "应用图标", "icon", "ico", "安卓图标", "自适应图标", "mipmap", "iOS图标", "AppIcon", "桌面图标", "安全区"],
                () => { NavigationHierarchy.NavigateWithParent(_navigation, typeof(ToolboxPage), typeof(IconGeneratorPage)); return Task.CompletedTask; }),
            Feature(SymbolRegular.Image24, "Steam 商店图", "1 张主视觉图生成 Steam 商店胶囊、游戏库封面与 3840×1240 背景全套尺寸",
                ["Steam", "商店图", "胶囊图", "Capsule", "Library Hero", "游戏库封面", "头图", "宣传图", "920x430", "3840x1240"],
                () => { NavigationHierarchy.NavigateWithParent(_navigation, typeof(ToolboxPage), typeof(SteamStoreAssetsPage)); return Task.CompletedTask; }),
            Feature(SymbolRegular.Shield24, "数据一键备份 / 导入", "把项目、素材卡、备注和截图打成备份文件，或从备份恢复（整体替换、可撤回）",
                ["备份", "数据备份", "导出数据", "导入数据", "迁移", "换电脑", "重装系统", "恢复数据", "撤回导入"],
                () => { _navigation.Navigate(typeof(SettingsPage)); return Task.CompletedTask; }),
            Feature(SymbolRegular.ArrowClockwise24, "检查更新", "检查微软商店或官网是否有新版本",
                ["更新", "版本", "新版本", "检查更新", "商店更新", "升级"],
                async () =>
                {
                    // Navigates first, then resolves the settings view model from App.Services.
                    // Because the check is awaited, ExecuteAsync finishes only after the update
                    // check completes.
                    _navigation.Navigate(typeof(SettingsPage));
                    var vm = App.Services.GetRequiredService<SettingsViewModel>();
                    if (vm.CheckForUpdatesCommand.CanExecute(null)) await vm.CheckForUpdatesCommand.ExecuteAsync(null);
                }),
            Feature(SymbolRegular.VehicleSubway24, "更新日志", "查看当前版本的主要新增功能和历史更新记录",
                ["更新日志", "本次更新内容", "更新说明", "更新内容", "新版特性", "历史版本", "changelog"],
                () => _updates.ShowCurrentWhatsNewAsync(true, "更新日志")),
            Feature(SymbolRegular.SearchAdd24, "帮我找项目", "读取 Unity Hub 和 UE 编辑器记录的项目列表",
                ["查找项目", "自动发现", "Unity Hub", "Epic", GroupRecent],
                () => RunProjectsCommandAsync(_projects.FindProjectsCommand), common: true),
            Feature(SymbolRegular.FolderAdd24, "手动添加项目", "选择 Unity 或 UE 项目文件夹",
                ["添加项目", "加项目", "导入项目", "选择文件夹"],
                () => RunProjectsCommandAsync(_projects.AddFoldersCommand), common: true),
            Feature(SymbolRegular.FileArrowRightArrowLeft24, "添加素材包", "选 .unitypackage、.zip、.rar、.7z，自动认出是什么、配上中文标签",
                ["加素材", "导入素材", "整理素材", "资源包", "unitypackage", "识别素材"],
                () => RunAssetsCommandAsync(_assets.AddFilesCommand), common: true),
            Feature(SymbolRegular.SearchAdd24, "帮我找素材", "看看 Unity Asset Store 下载缓存和 Epic 素材缓存里有什么",
                ["查找素材", "自动发现素材", "Asset Store", "VaultCache", "我买过的素材"],
                () => RunAssetsCommandAsync(_assets.FindLocalAssetsCommand)),
            Feature(toLight ? SymbolRegular.WeatherSunny24 : SymbolRegular.WeatherMoon24,
                toLight ? "换成浅色主题" : "换成深色主题", "会自动记住你的选择",
                ["主题", "深色", "浅色", "外观"],
                () => { _theme.SetTheme(toLight ? AppThemeMode.Light : AppThemeMode.Dark); return Task.CompletedTask; }),
            Feature(SymbolRegular.Delete24, "打开回收站", "看看、还原清理掉的缓存",
                ["回收站", "还原", "恢复"],
                () => { _dialogs.OpenRecycleBin(); return Task.CompletedTask; })
        ];
    }

    /// <summary>先跳到“我的项目”，再执行对应命令。</summary>
    private async Task RunProjectsCommandAsync(IAsyncRelayCommand command)
    {
        // Same pattern as RunAssetsCommandAsync, but for the projects page.
        _navigation.Navigate(typeof(ProjectsPage));
        if (command.CanExecute(null)) await command.ExecuteAsync(null);
    }

    /// <summary>
    /// Rebuilt on every Refresh, so a change to IsDiscoverEnabled shows on the next query change.
    /// </summary>
    private List<PaletteItem> CreatePageItems()
    {
        var items = new List<PaletteItem>
        {
            Page(SymbolRegular.BoardSplit24, "我的项目", "Unity / UE 项目启动台，备注和待办",
                typeof(ProjectsPage), [GroupProjects, "启动台", "待办", "备注", "首页", "主页"]),
            Page(SymbolRegular.Box24, "我的素材", "买过的素材都在这：预览图、中文标签、包内搜索",
                typeof(AssetLibraryPage), [GroupAssets, "素材库", "资源包", "unitypackage", "我买的素材"]),
            Page(SymbolRegular.Toolbox24, "工具箱", "导入体检、修粉、切管线、清缓存，以及贴图、PBR、字体、图标和 Steam 商店图工具",
                typeof(ToolboxPage), ["工具", "体检", "粉色", "修粉", "材质", "管线", "URP", "内置管线",
                    "缓存", "贴图", "压缩", "改尺寸", "2的幂", "图标", "字体"]),
            Page(SymbolRegular.BookExclamationMark24, GroupErrorDoctor, "输入报错原文或现象，或选项目读日志排查问题",
                typeof(ErrorDoctorPage), ["报错", "错误", "日志", "打不开", "读日志", "Editor.log",
                    "崩溃", "Crash", "粉色", "编译失败", "闪退", "打包失败", "安全模式", "方块"])
        };
        // The discover page is inserted before settings, so settings is always the last page row.
        if (IsDiscoverEnabled)
            items.Add(Page(SymbolRegular.Info24, "发现", "免费素材、实用技巧、限时免费领取和动态",
                typeof(DiscoverPage), ["资讯", "公告", "免费", "免费素材", "CC0", "限时免费", "技巧"]));
        items.Add(Page(SymbolRegular.Settings24, "设置", "主题、数据备份与导入、关于和版本号",
            typeof(SettingsPage), ["选项", "版本", "关于", "备份", "导入", "换电脑", "恢复"]));
        return items;
    }

    /// <summary>
    /// Every feature lands in the features group with no RunAlt, so the alternate action runs the
    /// same delegate. Keywords may be null and are passed through to SearchEntry.
    /// </summary>
    private static PaletteItem Feature(SymbolRegular symbol, string title, string subtitle,
        string[]? keywords, Func<Task> run, bool common = false) => new()
    {
        Group = GroupFeatures,
        Symbol = symbol,
        Title = title,
        Subtitle = subtitle,
        Entry = new SearchEntry(title, keywords, null),
        PrimaryHint = "执行",
        IsCommon = common,
        Run = run
    };

    /// <summary>
    /// The badge is set only when developing is true. Run captures pageType and only navigates
    /// there.
    /// </summary>
    private PaletteItem Page(SymbolRegular symbol, string title, string subtitle, Type pageType,
        string[] keywords, bool developing = false) => new()
    {
        Group = GroupPages,
        Symbol = symbol,
        Title = title,
        Subtitle = subtitle,
        Badge = developing ? "开发中" : null,
        Entry = new SearchEntry(title, keywords, null),
        PrimaryHint = "打开这个页面",
        Run = () => { _navigation.Navigate(pageType); return Task.CompletedTask; }
    };
}
