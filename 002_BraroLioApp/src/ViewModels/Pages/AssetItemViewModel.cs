/*
 * Wraps one library entry as a bindable item for the asset list and its detail pane. The
 * constructor copies the editable values (title, status, note, favorite) into observable fields.
 * It then calls Refresh, which derives the engine labels, subtitle, location, gallery, preview
 * layout, content counts and tags from the card and its extras. Status edits are written to the
 * card and saved at once. Note and license-text edits only mark themselves pending and restart a
 * 600 ms DispatcherTimer, and the flush methods later push them through the save delegates passed
 * in. Replace and RefreshMetadata rerun Refresh and raise a blanket change notification so that
 * every binding rereads its value.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using BraroLio.Core.Library;
using BraroLio.Core.Models;
using BraroLio.Core.Projects;
using Wpf.Ui.Controls;

namespace BraroLio.App.ViewModels.Pages;

/// <summary>列表里的一条。List 已经算好了这些展示字段，这里只换壳。</summary>
public sealed partial class AssetItemViewModel : ObservableObject
{
    /// <summary>状态下拉里可选的值；没在其中的旧值也保留在列表里（以前的「常用」等）。</summary>
    public static IReadOnlyList<StatusOption> StatusOptions { get; } =
    [
        new("未测试", "还没试过"),
        new("正常可用", "能正常用"),
        new("常用推荐", "常用、推荐"),
        new("有问题", "有问题"),
        new("无法使用", "用不了"),
    ];

    /// <summary>把从前的「已分析」等旧值折算成现在的选项，对存档（渐趋于集）和下拉（值要对得上）都用得到。</summary>
    internal static string NormalizeStatus(string? status) => status?.Trim() switch
    {
        "" or null or "已分析" => "未测试",
        "常用" => "常用推荐",
        "不兼容" => "无法使用",
        var s => s,
    };

    /// <summary>状态下拉的实际选项：常规 5 种 + 「当前值不在其中」时临时补一个，免得显示成空白。</summary>
    public IReadOnlyList<StatusOption> StatusChoices =>
        StatusOptions.Any(o => o.Value == Status)
            ? StatusOptions
            : [.. StatusOptions, new StatusOption(Status, Status)];

    // 旧「v1 自动生成封面」的命名规则。只认命名，不依赖生成时间或任务状态。
    // 用户自己放的图名字随意（cover.png / poster*.jpg / 1.png），正则一个都不匹配，不会被当作废图。
    private static readonly Regex V1GeneratedCover =
        new(@"[0-9a-f]{32}_cover\.png$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Called with this item after a note or status change; the caller decides how the entry is
    /// persisted.
    /// </summary>
    private readonly Func<AssetItemViewModel, Task> _saveInfo;
    /// <summary>
    /// Debounce timer for note edits; each keystroke restarts it, so it only ticks after 600 ms
    /// without further edits.
    /// </summary>
    private readonly DispatcherTimer _noteTimer;
    private readonly DispatcherTimer _licenseTimer;
    /// <summary>
    /// Set by OnNoteChanged and cleared by FlushNoteAsync; a tick or flush with no pending edit
    /// saves nothing.
    /// </summary>
    private bool _notePending;
    private bool _licensePending;

    public AssetItemViewModel(LibraryEntry entry, Func<AssetItemViewModel, Task> saveInfo,
        Func<AssetItemViewModel, Task>? saveLicense = null)
    {
        // Entry must be assigned first, because Card and Extras read through it and Refresh
        // depends on both.
        Entry = entry;
        _saveInfo = saveInfo;
        _saveLicense = saveLicense;
        // 载入时也折算一遍：老数据里是「已分析/常用/不兼容」这类旧值
        _note = entry.Card.Note ?? "";
        // The backing fields are written directly rather than through the generated properties, so
        // OnNoteChanged and OnStatusChanged do not fire and no save is queued while loading.
        _isFavorite = entry.Extras.IsFavorite;
        // Only the displayed value is normalized here, e.g. a stored "常用" shows as "常用推荐"; the
        // card keeps its old value until the user picks a status.
        _status = NormalizeStatus(entry.Card.Status);
        _title = DisplayTitle(entry.Card);
        // Fills every derived display value and the gallery and tag collections from the entry
        // just assigned.
        Refresh();
        _noteTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        // The tick runs FlushNoteAsync, which stops the timer, so each pause in typing produces at
        // most one save.
        _noteTimer.Tick += async (_, _) => await FlushNoteAsync();
        _licenseTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        // The license timer flushes only the license fields; it is also drained whenever the note
        // is flushed.
        _licenseTimer.Tick += async (_, _) => await FlushLicenseAsync();
    }

    /// <summary>底层的库条目（看详情、写备注都靠它）。</summary>
    public LibraryEntry Entry { get; private set; }
    /// <summary>
    /// Card and Extras reread Entry on each access, so after Replace they follow the new entry
    /// without further wiring.
    /// </summary>
    public AssetCard Card => Entry.Card;
    public AssetExtras Extras => Entry.Extras;

    /// <summary>
    /// The item's identity is the card id, which follows Entry as well.
    /// </summary>
    public string Id => Card.Id;

    /// <summary>
    /// Set by Refresh from AssetRelocation.SourceOf; it is the path used in the missing-file text
    /// and SourceName.
    /// </summary>
    public string SourcePath { get; private set; } = "";
    /// <summary>
    /// EngineBadge is the short form with a trimmed version (e.g. "Unity 2022.3"); EngineText
    /// carries the full version string. Both are set in Refresh.
    /// </summary>
    public string EngineBadge { get; private set; } = "";
    public string EngineText { get; private set; } = "";
    public string TypeText { get; private set; } = "";
    public string Subtitle { get; private set; } = "";
    /// <summary>
    /// Symbol shown when there is no preview image; Refresh picks it through SymbolForType.
    /// </summary>
    public SymbolRegular PlaceholderSymbol { get; private set; } = SymbolRegular.Box24;
    public string CoverPath { get; private set; } = "";

    /// <summary>
    /// The four grid cells are filled only when Refresh chooses the Mosaic layout and are reset to
    /// empty otherwise.
    /// </summary>
    public string Mosaic0 { get; private set; } = "";
    public string Mosaic1 { get; private set; } = "";
    public string Mosaic2 { get; private set; } = "";
    public string Mosaic3 { get; private set; } = "";
    /// <summary>
    /// Per-category file counts from BuildContents; categories with a zero count are left out.
    /// </summary>
    public IReadOnlyList<ContentStat> Contents { get; private set; } = Array.Empty<ContentStat>();

    /// <summary>「搜到它」的原因，比如「搜『人物』，翻译成『角色』也能搜到」。</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasMatchText))] private string _matchText = "";

    /// <summary>ListBox 窗口化后会回收重绑卡片，行内编辑进度只能存在 ViewModel 里。</summary>
    [ObservableProperty] private string _title;
    [ObservableProperty] private bool _isFavorite;
    /// <summary>
    /// Setting Status runs OnStatusChanged, which writes the card and saves immediately.
    /// </summary>
    [ObservableProperty] private string _status;
    /// <summary>
    /// Setting Note runs OnNoteChanged, which only queues a debounced save.
    /// </summary>
    [ObservableProperty] private string _note;
    [ObservableProperty] private bool _isNew;
    /// <summary>
    /// MissingText is re-raised with it, because the detail text is shown only when the item is
    /// missing.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(MissingText))] private bool _isMissing;

    /// <summary>
    /// Rebuilt by Refresh from the card's tag lists and edited afterwards through AddTag and
    /// RemoveTag, which keep the card lists in step.
    /// </summary>
    public ObservableCollection<string> Tags { get; } = [];
    /// <summary>
    /// Rebuilt by Refresh: package preview images first, then user-added images.
    /// </summary>
    public ObservableCollection<GalleryImage> Gallery { get; } = [];
    /// <summary>
    /// Filled by the caller. HasNoRecords depends on Records.Count, which raises no change for it,
    /// so call NotifyRecordsChanged after changing the collection.
    /// </summary>
    public ObservableCollection<AssetRecordViewModel> Records { get; } = [];
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasNoRecords))] private bool _recordsLoaded;

    public bool HasMatchText => MatchText.Length > 0;

    // ─────────── 是否用得了 ───────────

    /// <summary>按最近一次实测折算的兼容性；没试过就是 null。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCompat), nameof(CompatBadge), nameof(HasCompatBadge),
        nameof(CompatTone), nameof(CompatHeadline), nameof(CompatDetail))]
    private CompatResult? _compat;

    /// <summary>
    /// All compat display values read Compat, and its attribute re-raises each of them when Compat
    /// is replaced.
    /// </summary>
    public bool HasCompat => Compat != null;
    public string CompatBadge => Compat?.Badge ?? "";
    /// <summary>
    /// False both when Compat is null and when its badge text is empty.
    /// </summary>
    public bool HasCompatBadge => CompatBadge.Length > 0;
    /// <summary>「兼容提示」卡片的颜色：Good 绿 / Caution 橙 / Bad 红 / Neutral 灰。</summary>
    public string CompatTone => Compat?.Level switch
    {
        CompatLevel.PipelineDiffers or CompatLevel.Incompatible or CompatLevel.TestedBad => "Bad",
        CompatLevel.TestedCaution or CompatLevel.Unknown => "Caution",
        CompatLevel.TestedGood or CompatLevel.Ok => "Good",
        _ => "Neutral",
    };

    /// <summary>详情里「兼容提示」卡的标题（用户看得懂的大白话，不暴露引擎内部术语）。</summary>
    public string CompatHeadline => Compat?.Headline ?? "";
    /// <summary>详情里「兼容提示」卡的正文——主语一律是「这个素材」。</summary>
    public string CompatDetail => Compat?.Detail ?? "";

    /// <summary>这个资源在哪些版本里试过、结果如何。</summary>
    public List<VersionTest> VersionTests => Entry.VersionTests;

    /// <summary>原始文件（或文件夹）的名字——「原始文件名」那行文字提到它。</summary>
    public string SourceName => Path.GetFileName(SourcePath.TrimEnd('\\'));

    /// <summary>
    /// Decided by AssetRelocation from the source path string.
    /// </summary>
    public bool SourceWasFolder => AssetRelocation.WasFolder(SourcePath);

    /// <summary>详情里那句「原始文件/文件夹不在了」说什么：在合集压缩包里时说"压缩包"，别指着它自己说它被移动了。</summary>
    public string MissingText => IsInsideContainer
        ? $"它所在的合集压缩包“{SourcePath}”不在了：可能被移动、改名或删掉了，也可能在没插上的移动硬盘里。"
        : $"“{SourcePath}”不在了：可能被移动、改名或删掉了，也可能在没插上的移动硬盘里。";

    // ─────────── 文件信息：在线商店字段 + 时间 ───────────

    /// <summary>跑得快字段里的大小优先用实际文件大小；旧业务数据没有时才回退到资料包大小。
    /// 合集内素材例外：合集集中导入时会把已解压素材并入 TotalSize，并留下 PackageSize 作为合集压缩包大小。
    /// 直接显示实际文件大小，让跑得快排序/筛选和卡片摘要读同一个值。</summary>
    public long SourceSize => Extras.SourceSize > 0
        ? Extras.SourceSize
        : IsInsideContainer ? 0L : Extras.PackageSize;

    /// <summary>这条素材属于哪个引擎环境。影响筛选、卡片摘要和详情标签。</summary>
    public AssetEngineKind EngineKind { get; private set; }

    /// <summary>
    /// Empty for cards that are neither Unity nor Unreal, so no badge is shown for them.
    /// </summary>
    public bool HasEngineBadge => EngineBadge.Length > 0;

    /// <summary>后期方式（标准管线 / 通用管线 / 高清管线 / 未知），只对 Unity 资源有意义。</summary>
    public string? Pipeline => Card.SoftwareType == "Unity" ? Extras.RenderPipeline : null;

    /// <summary>渲染管线有没有实锤。详情页把文案换成"根据名字猜的"，是靠这个标志。</summary>
    public bool PipelineIsGuess => Extras.PipelineSource is PipelineSource.NameGuess or PipelineSource.DirectoryHint;

    /// <summary>鼠标悬停时追加的说明。应用没出现过直接的悬停提示，这条只提供提示内容供各处绑定。</summary>
    public string? PipelineToolTipSuffix => PipelineIsGuess ? "（按文件名猜的）" : null;

    /// <summary>导入前的提示里要不要加一句"渲染管线是按文件名猜的"。
    /// 猜错会被「导入到项目」这个动作核实，但提前说一声不吓人。
    /// 合集型包暂不核实（要先解到暂存目录），所以这条提示本来就跳过它们。</summary>
    public bool ShowPipelineHint =>
        Card.SoftwareType == "Unity"
        && Extras.PipelineSource == PipelineSource.NameGuess
        && !IsInsideContainer
        && Card.LocalPath.EndsWith(".unitypackage", StringComparison.OrdinalIgnoreCase);

    /// <summary>提示里那个词怎么称呼它。</summary>
    public string PipelineHintText => Pipeline == null ? "没认出渲染管线，" : "渲染管线是按文件名猜的，";

    /// <summary>
    /// False when the asset type was blank, "不确定" or "Unknown", since Refresh clears TypeText in
    /// those cases.
    /// </summary>
    public bool HasTypeText => TypeText.Length > 0;

    /// <summary>跑得快字段里的文件大小。合集中的子素材没有自己的压缩包大小，只用 TotalSize。</summary>
    public long FileSize => !IsInsideContainer && Extras.PackageSize > 0 ? Extras.PackageSize
        : IsInsideContainer || Extras.SourceSize <= 0 ? Card.TotalSize : Extras.SourceSize;

    /// <summary>卡片等详情里显示的素材包大小（"size 4 GB"）。</summary>
    public string SizeText => FileSize > 0 ? AssetCard.FormatSize(FileSize) : "";
    /// <summary>
    /// Same test as SizeText, so the size cell is hidden instead of showing a zero size.
    /// </summary>
    public bool HasSizeText => FileSize > 0;

    /// <summary>解压后（导入到工程里、真正占地方的）总大小，包含资料包里所有文件。
    /// 素材包文件常是解压后的数倍（压缩包，或 .unitypackage 这种"包里有包"的格式），
    /// 「4 GB」不写清到底是下载多大的文件还是用了多少盘子，12 万的用户会主动问。</summary>
    public string UnpackedText => HasUnpackedText ? $"解压后约 {AssetCard.FormatSize(Card.TotalSize)}" : "";

    /// <summary>解压后真的比素材包文件大得明显时才提示；差不多大（小文件、已解压素材）就不必添乱。</summary>
    public bool HasUnpackedText => FileSize > 0 && FileSize != Card.TotalSize
                                   && Card.TotalSize > FileSize * 1.15;

    /// <summary>「4 GB」那一格的提示：不带括注就读成"这个素材有多大"了；再多塞几行技术细节也没用。</summary>
    public string SizeToolTip => HasUnpackedText
        ? $"素材包文件 {SizeText}；里面的文件解压（导入到项目）后一共约 {AssetCard.FormatSize(Card.TotalSize)}"
        : "素材包文件的大小";

    /// <summary>「570 个文件」。没枚举过（旧数据）就不显示，别写成「0 个文件」。</summary>
    public string FileCountText => Card.FileCount > 0 ? $"{Card.FileCount:N0} 个文件" : "";
    /// <summary>
    /// Checks the same FileCount &gt; 0 condition as FileCountText.
    /// </summary>
    public bool HasFileCountText => Card.FileCount > 0;

    // ─────────── 预览图：独立状态机 ───────────
    // 主按钮永远是「识别」，不把"拖入素材预览图"单列一个平级入口——
    // 图是识别连带产出的，那张可视化卡本来就承担了引导拖入的职责。

    /// <summary>没图 / 只有一张 / 四张拼网格 / 商店主图。</summary>
    public PreviewLayout PreviewLayout { get; private set; }
    /// <summary>
    /// These flags are plain getters with no notification of their own; they refresh through the
    /// blanket OnPropertyChanged(string.Empty) raised by Replace and RefreshMetadata.
    /// </summary>
    public bool HasPreview => PreviewLayout != PreviewLayout.None;
    public bool IsMosaic => PreviewLayout == PreviewLayout.Mosaic;
    public bool IsSinglePreview => PreviewLayout == PreviewLayout.Single;
    /// <summary>Unity 商店主图：单独显示，不拼网格。</summary>
    public bool IsIconPreview => PreviewLayout == PreviewLayout.Icon;

    /// <summary>是否 Unity 商店主图行（iconIsPreview=1，analyzer 把它写成 .icon.png）。</summary>
    public static bool IsPackageIconCaption(string? caption) =>
        string.Equals(caption, ".icon.png", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Each path is empty unless its layout is the current one, so the single-image and icon
    /// elements never both show a picture.
    /// </summary>
    public string SingleCoverPath => IsSinglePreview ? CoverPath : "";
    public string IconCoverPath => IsIconPreview ? CoverPath : "";

    /// <summary>整包在哪（合集里的素材行说的是合集的名字和路径）</summary>
    public string LocationText { get; private set; } = "";
    /// <summary>
    /// True when there are no package preview images and the preview version is below 2; Refresh
    /// recomputes it each time.
    /// </summary>
    public bool NeedsPreviewRefresh { get; private set; }

    // ─────────── 商店补丁字段的只读分组（由卡片事件层专门兜底） ───────────

    /// <summary>发行者（UnityPackage 头里的 publisherName）。读 Extras——List.BuildExtras 已经填好。</summary>
    public string? Publisher => Extras.Publisher;

    /// <summary>详情里「商品」一行的文字：发行者 · 分类，没有都缺就让它不显示。</summary>
    public string StoreLine { get; private set; } = "";

    /// <summary>
    /// Empty when both the publisher and the store category are blank.
    /// </summary>
    public bool HasStoreLine => StoreLine.Length > 0;

    /// <summary>这个包是从一个合集压缩包里拆出来的（散包记录 packageId 指向合集）。
    /// 一键导入要的是素材包（.unitypackage 文件）本身：合集压缩包常常含着下载器临时文件（多点下载的分片 .dat），
    /// 喂给引擎会被当成素材包报「这个文件不是素材包」。</summary>
    public bool IsInsideContainer => !string.IsNullOrWhiteSpace(Extras.ContainerPath);

    /// <summary>「打开所在位置」指向哪：拆出来的散包没有自己的文件，指向它来自的合集压缩包。</summary>
    public string RevealPath => IsInsideContainer ? Extras.ContainerPath! : Card.LocalPath;

    /// <summary>备注（插图）右侧的记录行——「2025-09-18 加入我的素材」那行提到它（Home.2）。日期取料箱里的加入时间。</summary>
    public string AddedText => $"{Card.CreatedAt:yyyy-MM-dd} 加入我的素材";

    /// <summary>能不能按这条素材生成项目（一键导入/启动）：不在合集压缩包里，而且它是能导入的包。</summary>
    private bool? _canImport;

    /// <summary>
    /// Cached after the first read; Refresh and RefreshMetadata reset the cache to null. It is
    /// false for anything inside a container, and otherwise true when PackageChoice.EngineOf finds
    /// an engine for the card.
    /// </summary>
    public bool CanImport => _canImport ??=
        !IsInsideContainer && PackageChoice.EngineOf(Card) != null;

    /// <summary>导入被拦住时，给用户看的原因（横幅标题 + 说明 + 三步引导，铁律 2）。
    /// 三种情形各说各话：找不到了 / 在合集里 / 这种文件导入不了。</summary>
    public EditorProblem? ImportBlocker()
    {
        // The checks run in a fixed order: a missing file wins over every other reason, so a
        // missing package that could otherwise be imported still reports as missing.
        if (IsMissing)
        {
            return new EditorProblem(
                $"找不到“{Title}”的原文件了", MissingText,
                ["回到“我的素材”，选中这个素材", "在详情里点「选择新位置」，找到它现在放在哪", "找回以后再点「导入到项目」"],
                "也可以在上面直接选素材包。");
        }
        // Returning null means nothing blocks the import.
        if (CanImport)
        {
            return null;
        }

        // 素材被拆出来跟着合集一起放（集中导入，或旧版手动拖进「我的素材」）时，
        // 这条物理记录指着合集压缩包，不是它自己：导入要用的素材包还在里头没解出来。
        if (IsInsideContainer)
        {
            // Trailing separators are trimmed first, otherwise GetFileName would return an empty
            // string for a path like "D:\packs\bundle\".
            var container = Path.GetFileName(Extras.ContainerPath!.TrimEnd('\\', '/'));
            return new EditorProblem(
                $"“{Title}”在合集压缩包里，要先解压出来",
                $"它和别的素材包一起放在合集压缩包“{container}”里。一键导入要用单独的素材包，不能直接从合集压缩包里取。",
                [$"把“{container}”解压出来", $"把解压出来的“{Card.OriginalFileName}”拖进“我的素材”", "在新的素材卡上点「导入到项目」"]);
        }

        // Forward slashes are turned into backslashes so the path in the message reads as a
        // Windows path.
        var path = Card.LocalPath.Replace('/', '\\');
        // An Unreal card gets here only when EngineOf found no engine for it, and this branch
        // reports it as a file that can no longer be found.
        if (Card.SoftwareType == "UnrealEngine")
        {
            return new EditorProblem(
                $"找不到“{Title}”了", $"“{path}”不存在：可能被移动、改名或删掉了，也可能在没插上的移动硬盘里。",
                ["找到它以后重新拖进“我的素材”", "在新的素材卡上点「导入到项目」"], "也可以在上面直接选文件夹或压缩包。");
        }
        // A Unity card gets here when it is not accepted as importable, which the message explains
        // as not being a .unitypackage.
        if (Card.SoftwareType == "Unity")
        {
            return new EditorProblem(
                $"“{Title}”不是 .unitypackage 素材包，不能一键导入",
                "Unity 的一键导入只认 .unitypackage。这个素材是文件夹或压缩包，里面的文件要自己放进项目。",
                ["压缩包先解压出来", "把里面的素材文件夹拖进 Unity 的「Project」窗口，放在 Assets 下面"],
                "如果它另外有 .unitypackage 版本，把那个加进“我的素材”就能一键导入。");
        }

        // Any other software type gets a generic description and the manual drag-in steps for both
        // engines.
        var what = Card.SoftwareType switch
        {
            "ThreeD" => "通用的 3D 模型",
            "Texture" => "通用的贴图",
            _ => "没认出是哪个引擎的素材",
        };
        return new EditorProblem(
            $"“{Title}”是{what}，不能一键导入",
            "一键导入支持 Unity 的 .unitypackage 和 UE 的素材（带 .uasset 的文件夹或压缩包）。"
                + "模型、贴图这类通用文件两个引擎都能用，直接拖进去就行。",
            ["压缩包先解压出来", "Unity：把文件拖进「Project」窗口", "UE：把文件拖进「内容浏览器」，按弹出的导入选项确认"]);
    }

    // ─────────── 详情：标签 / 图片集（不进 List，按需加载） ───────────

    public IReadOnlyList<string> Tips => BuildTips(Card.Summary);
    /// <summary>
    /// Tips is rebuilt on every read, so HasTips parses the summary a second time; both read the
    /// current Card.Summary.
    /// </summary>
    public bool HasTips => Tips.Count > 0;

    /// <summary>
    /// True only when BuildContents counted at least one file in a known category.
    /// </summary>
    public bool HasContents => Contents.Count > 0;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasGuide), nameof(ShowContentsSection))]
    private PackageGuideViewModel? _guide;
    /// <summary>
    /// Set once a guide has been loaded; Replace clears it for the new entry.
    /// </summary>
    public bool HasGuide => Guide != null;
    /// <summary>用过「浏览内容」（单项读取核对）就不再跑整表的合集型查询——
    /// 那条查询对 .unitypackage 压到几乎总是「识别到 0 项」，只会在用户点过「这是合集压缩包」后混进来覆盖真结果。</summary>
    public bool GuideLoaded { get; set; }

    /// <summary>「素材内容」这一块什么时候亮：有「识别到的内容」或「包内帮助」任一项。</summary>
    public bool ShowContentsSection => HasContents || HasGuide;

    /// <summary>
    /// Raised by SelectedImage through its NotifyPropertyChangedFor attribute.
    /// </summary>
    public bool HasSelectedImage => SelectedImage != null;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasSelectedImage))]
    private GalleryImage? _selectedImage;

    /// <summary>
    /// Stays false until RecordsLoaded is set, so an unloaded list is not shown as empty.
    /// </summary>
    public bool HasNoRecords => RecordsLoaded && Records.Count == 0;
    /// <summary>
    /// Lets the caller re-raise HasNoRecords after changing Records.
    /// </summary>
    public void NotifyRecordsChanged() => OnPropertyChanged(nameof(HasNoRecords));

    /// <summary>InitialSyncAsync 补读一个片段后换掉卡片的值，让 List() 重新收集下一个——
    /// for 循环里只能捕获到启动时的快照，而启动时一个都没有。</summary>
    public void Replace(LibraryEntry entry)
    {
        // Swaps in the new entry and rereads everything that was copied from the old one.
        Entry = entry;
        // As in the constructor, backing fields are written directly so that replacing the entry
        // does not trigger a status or note save.
        _title = DisplayTitle(entry.Card);
        _status = NormalizeStatus(entry.Card.Status);
        _note = entry.Card.Note ?? "";
        _isFavorite = entry.Extras.IsFavorite;
        // Guide state belongs to the old entry, so it is cleared to force a fresh load for the new
        // one.
        GuideLoaded = false;
        Guide = null;
        // Refresh rebuilds the collections and recomputes the derived values from the new card.
        Refresh();
        // _title 等字段被整块换了（Refresh 不清理老值），绑定它们的 TextBlock 可能停在旧值上
        OnPropertyChanged(string.Empty);
    }

    // ─────────── 自动识别之后自己改过的内容 ───────────

    public bool HasManualOverrides => Extras.ManualOverrides.Count > 0;

    /// <summary>
    /// The text does not vary with the count; it only appears when at least one manual override
    /// exists.
    /// </summary>
    public string ManualOverridesSummary => Extras.ManualOverrides.Count == 0
        ? ""
        : $"包含手动修改的内容，重新识别时会默认保留。";

    /// <summary>卡片内容在别处改过之后，重算标题和展示字段。</summary>
    public void RefreshMetadata()
    {
        // The title is recomputed because the card title may have been edited elsewhere.
        _title = DisplayTitle(Card);
        _canImport = null;
        Refresh();
        // An empty property name tells WPF that every property changed, including get-only ones
        // that have no notification of their own.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>备注编辑用 600 ms 防抖批量写，未 flush 会读旧值给只读 fallback。</summary>
    public async Task FlushNoteAsync()
    {
        // The license is flushed first, so a single call writes both kinds of pending edits.
        await FlushLicenseAsync();
        // Stopping the timer keeps a later tick from flushing the same edit again.
        _noteTimer.Stop();
        if (!_notePending)
        {
            return;
        }
        // The flag is cleared before the save is awaited, so an edit typed during the save marks
        // the item pending again.
        _notePending = false;
        // Trimming happens only when the note is written to the card; the Note property keeps the
        // text exactly as typed.
        Card.Note = Note.Trim();
        await _saveInfo(this);
    }

    partial void OnStatusChanged(string value)
    {
        // Blank values and values already on the card are ignored, so rebinding or picking the
        // current status does not save.
        if (string.IsNullOrWhiteSpace(value) || Card.Status == value)
        {
            return;
        }
        Card.Status = value;
        // The save runs without being awaited and its Task is discarded, so a failure is not
        // observed here.
        _ = _saveInfo(this);
    }

    partial void OnNoteChanged(string value)
    {
        // Restarting the timer on each change means only the final value is saved after a 600 ms
        // pause.
        _notePending = true;
        _noteTimer.Stop();
        _noteTimer.Start();
    }

    // ─────────── 授权信息 ───────────

    static AssetItemViewModel()
    {
        // An empty code labeled "未知" comes first, so a license that was never set still matches a
        // choice in the drop-down.
        List<LicenseOption> choices = [new("", "未知")];
        choices.AddRange(AssetLicenses.All.Select(k => new LicenseOption(k.Code, k.Label)));
        LicenseChoices = [.. choices];
    }

    /// <summary>
    /// Optional; when it is null, license edits change Extras but SaveLicenseNowAsync has nothing
    /// to call.
    /// </summary>
    private readonly Func<AssetItemViewModel, Task>? _saveLicense;

    /// <summary>最后归属的授权：手填 > 商店授权；连商店授权也没有时按素材名字推断。</summary>
    public LicenseKind? EffectiveLicense => AssetLicenses.Effective(Extras);

    /// <summary>
    /// Built once by the static constructor from AssetLicenses.All.
    /// </summary>
    public static IReadOnlyList<LicenseOption> LicenseChoices { get; }

    /// <summary>下拉框绑在它上面——字符串给 ComboBox 用，写库的是 LicenseKind 的 Code。</summary>
    public string LicenseValue
    {
        // Null is shown as "", which matches the "未知" choice.
        get => Extras.License ?? "";
        set
        {
            // 选项一律存 LicenseKind.Code（中文），不存键位里的英文别名。
            // 下拉列出的是每档的第一个名字（商店名），但按显示名或键位一律认得——老存档里的显示名照样升级。
            // AssetLicenses.Find 连备用键位一起收，写之前把旧存法折成现在这一种。
            var code = AssetLicenses.Find(value)?.Code;
            // Find maps a label, code or alias to a code; input it does not recognize gives null,
            // which clears the stored license unless it is already null.
            if (code == Extras.License)
            {
                return;
            }
            Extras.License = code;
            // EffectiveLicense and IsNonCommercial depend on the stored license, so they are
            // raised together with the value.
            NotifyLicenseChanged();
            // 下拉是单击即生效（不像备注有回车/失焦一说），选完就落盘；编辑框的输入另走防抖排队
            _ = SaveLicenseNowAsync();
        }
    }

    /// <summary>
    /// Unknown licenses count as commercial-allowed (false).
    /// </summary>
    public bool IsNonCommercial => EffectiveLicense?.NonCommercial ?? false;

    public string LicenseAuthor
    {
        get => Extras.LicenseAuthor;
        set
        {
            // An unchanged value returns early, so rebinding the same text neither notifies nor
            // queues a save.
            if (Extras.LicenseAuthor == value)
            {
                return;
            }
            Extras.LicenseAuthor = value;
            OnPropertyChanged();
            // Free-text input is debounced through the license timer instead of being saved on
            // each keystroke.
            QueueLicenseSave();
        }
    }

    public string LicenseSource
    {
        get => Extras.LicenseSource;
        set
        {
            if (Extras.LicenseSource == value)
            {
                return;
            }
            Extras.LicenseSource = value;
            OnPropertyChanged();
            QueueLicenseSave();
        }
    }

    /// <summary>授权相关字段改了之后本特性的派生属性也要跟着报（底层 Extras 是 POCO，不会自己报）。</summary>
    private void NotifyLicenseChanged()
    {
        // Extras is a plain object, so these derived properties have to be raised by hand.
        OnPropertyChanged(nameof(LicenseValue));
        OnPropertyChanged(nameof(EffectiveLicense));
        OnPropertyChanged(nameof(IsNonCommercial));
    }

    /// <summary>
    /// Marks the license pending and restarts the 600 ms timer.
    /// </summary>
    private void QueueLicenseSave()
    {
        _licensePending = true;
        _licenseTimer.Stop();
        _licenseTimer.Start();
    }

    /// <summary>
    /// Clears the pending state before saving, even when no save delegate was supplied.
    /// </summary>
    private async Task SaveLicenseNowAsync()
    {
        _licenseTimer.Stop();
        _licensePending = false;
        if (_saveLicense != null)
        {
            await _saveLicense(this);
        }
    }

    /// <summary>手填授权是防抖保存，翻过头前要把还没落盘的那一笔写进去（见 AssetLicensePopup.Dispose）。</summary>
    public async Task FlushLicenseAsync()
    {
        // The timer is stopped either way, so no queued save fires after an explicit flush.
        _licenseTimer.Stop();
        if (_licensePending)
        {
            await SaveLicenseNowAsync();
        }
    }

    // ─────────── `标签` 编辑 ───────────

    public bool AddTag(string tag)
    {
        // Surrounding whitespace is trimmed, so " 角色 " and "角色" count as the same tag.
        tag = tag.Trim();
        // Empty input and tags already shown (compared case-insensitively) are rejected and return
        // false.
        if (tag.Length == 0 || Tags.Contains(tag, StringComparer.OrdinalIgnoreCase))
        {
            return false;
        }
        // New tags always go into the primary list; ZhTags gains the tag only when it is not
        // already there, to avoid duplicates.
        Card.PrimaryZhTags.Add(tag);
        if (!Card.ZhTags.Contains(tag, StringComparer.OrdinalIgnoreCase))
        {
            Card.ZhTags.Add(tag);
        }
        Tags.Add(tag);
        return true;
    }

    /// <summary>
    /// Tags.Remove uses an exact match, while the card lists drop every case-insensitive match; the
    /// result reports only whether the displayed tag was removed.
    /// </summary>
    public bool RemoveTag(string tag)
    {
        var removed = Tags.Remove(tag);
        Card.PrimaryZhTags.RemoveAll(t => t.Equals(tag, StringComparison.OrdinalIgnoreCase));
        Card.SecondaryZhTags.RemoveAll(t => t.Equals(tag, StringComparison.OrdinalIgnoreCase));
        Card.ZhTags.RemoveAll(t => t.Equals(tag, StringComparison.OrdinalIgnoreCase));
        return removed;
    }

    /// <summary>
    /// Array order is the display order of the content counts. Extensions are listed lower-case and
    /// without the dot to match BuildContents.
    /// </summary>
    private static readonly (string Name, SymbolRegular Symbol, string[] Exts)[] ContentGroups =
    [
        ("模型",     SymbolRegular.Cube24,   ["fbx", "obj", "blend", "glb", "gltf", "max", "ma", "mb", "dae", "3ds"]),
        ("预制体",   SymbolRegular.Table24,  ["prefab"]),
        ("UE 资源",  SymbolRegular.Cube24,   ["uasset"]),
        ("场景",     SymbolRegular.Map16,    ["unity", "umap"]),
        ("贴图",     SymbolRegular.Image48,  ["png", "jpg", "jpeg", "tga", "psd", "tif", "tiff", "exr", "bmp", "hdr"]),
        ("材质",     SymbolRegular.Paint24,  ["mat"]),
        ("着色器",   SymbolRegular.Paint16,  ["shader", "shadergraph", "shadersubgraph", "hlsl", "cginc", "compute"]),
        ("动画",     SymbolRegular.Run48,    ["anim", "controller", "overridecontroller"]),
        ("音频",     SymbolRegular.MusicNote124, ["wav", "mp3", "ogg", "aiff", "aif", "flac"]),
        ("脚本",     SymbolRegular.Code24,   ["cs", "js", "cpp", "h"]),
    ];

    // ─────────── 构建与刷新 ───────────

    private void Refresh()
    {
        // Computes every derived display field and rebuilds Gallery and Tags from the current card
        // and extras.
        var card = Card;
        var version = card.SoftwareVersion?.Trim() ?? "";
        (EngineKind, EngineBadge, EngineText) = card.SoftwareType switch
        {
            "Unity" => (AssetEngineKind.Unity, string.IsNullOrEmpty(version) ? "Unity" : $"Unity {ShortVersion(version)}",
                        string.IsNullOrEmpty(version) ? "Unity（没认出版本）" : $"Unity {version}"),
            "UnrealEngine" => (AssetEngineKind.Unreal, string.IsNullOrEmpty(version) ? "UE" : $"UE {ShortVersion(version)}",
                               string.IsNullOrEmpty(version) ? "Unreal Engine（没认出版本）" : $"Unreal Engine {version}"),
            "ThreeD" => (AssetEngineKind.Other, "3D 模型", "通用 3D 模型"),
            "Texture" => (AssetEngineKind.Other, "贴图", "通用贴图"),
            _ => (AssetEngineKind.Other, "", "没认出是哪个引擎的"),
        };

        // Placeholder types are blanked so that they appear in neither the subtitle nor the symbol
        // lookup.
        TypeText = card.AssetType is null or "不确定" or "Unknown" ? "" : card.AssetType.Trim();
        // Empty parts are dropped, so there is no dangling separator: a type with no size gives
        // just the type.
        Subtitle = string.Join(" · ", new[] { TypeText, SizeText }.Where(s => s.Length > 0));
        PlaceholderSymbol = SymbolForType(TypeText, card);

        // 详情里显示的值用 SourcePath（库里已经是规范化以后的，跳过空文件夹/纯路径等等也在里面）。
        SourcePath = AssetRelocation.SourceOf(card, Extras);
        // Card data may have changed, so the import check is recomputed on its next read.
        _canImport = null; // 能不能导入按当前数据重新算

        StoreLine = string.Join(" · ", new[] { Extras.Publisher, Extras.StoreCategory }
            .Where(s => !string.IsNullOrWhiteSpace(s)));

        // Items inside a container show the container's file name plus their own original file
        // name; other items show their local path.
        LocationText = IsInsideContainer
            ? $"在压缩包「{Path.GetFileName(Extras.ContainerPath)}」里：{card.OriginalFileName}"
            : card.LocalPath.Replace('/', '\\');

        // 包内预览图在前，其余的图（用户自己加的截图）在后；旧版自动生成的封面不算。
        var mosaic = Entry.Images.Where(i =>
            i.ImageType == "包内预览图" && File.Exists(i.ImagePath)).ToList();
        // The same filter as ListCover: user images exist on disk and are not v1 covers, i.e.
        // their path does not end in 32 hex digits followed by "_cover.png".
        var generic = Entry.Images.Where(i =>
            i.ImageType != "包内预览图" && !V1GeneratedCover.IsMatch(i.ImagePath) && File.Exists(i.ImagePath)).ToList();
        // Package images are added with false and user images with true as the third argument, so
        // the two kinds stay distinguishable in the gallery.
        Gallery.Clear();
        foreach (var image in mosaic)
        {
            Gallery.Add(new GalleryImage(image.ImagePath,
                IsPackageIconCaption(image.Caption) ? "商店主图（Unity 导入窗口里显示的那张）" : image.Caption,
                false, image));
        }
        foreach (var image in generic)
        {
            Gallery.Add(new GalleryImage(image.ImagePath,
                string.IsNullOrWhiteSpace(image.Caption) ? "你加的截图" : $"你加的截图：{image.Caption}",
                true, image));
        }
        // Set through the property so that HasSelectedImage is raised; it is null when the gallery
        // is empty.
        SelectedImage = Gallery.FirstOrDefault();
        // Package preview images take priority, and user images are used only when there are none.
        var shown = mosaic.Count > 0 ? mosaic : generic;
        // True when the first package image's caption looks like a cover (e.g. "Cover.png"), which
        // keeps the layout Single even with four or more images; a caption like "Rock.fbx" is
        // treated as a thumbnail and allows the grid.
        var singleFallbackAvailable = mosaic.Count > 0 && !LooksLikeThumbnail(mosaic[0].Caption);

        (Mosaic0, Mosaic1, Mosaic2, Mosaic3) = ("", "", "", "");
        // 商店主图单独显示；四张以上、又像是封面截图的才拼网格，否则只放一张。
        if (mosaic.Count > 0 && IsPackageIconCaption(mosaic[0].Caption))
        {
            // The store icon always shows alone, however many other images exist.
            PreviewLayout = PreviewLayout.Icon;
            CoverPath = mosaic[0].ImagePath;
        }
        else if (shown.Count >= 4 && !singleFallbackAvailable)                    // 网格
        {
            // Example: five user images and no package images give the grid with the first four
            // images, the first also serving as the cover.
            PreviewLayout = PreviewLayout.Mosaic;
            (Mosaic0, Mosaic1, Mosaic2, Mosaic3) = (shown[0].ImagePath, shown[1].ImagePath, shown[2].ImagePath, shown[3].ImagePath);
            CoverPath = shown[0].ImagePath;
        }
        else if (shown.Count > 0)
        {
            // One to three images, or a cover-like first package image, gives a single preview.
            PreviewLayout = PreviewLayout.Single;
            CoverPath = shown[0].ImagePath;
        }
        else
        {
            // Nothing to show, so the placeholder symbol is used instead.
            PreviewLayout = PreviewLayout.None;
            CoverPath = "";
        }

        // 没有包内预览图、又是 v2 之前识别的，自动重试一次。
        NeedsPreviewRefresh = mosaic.Count == 0 && Entry.Extras.PreviewVersion < 2;

        // Counts come from the card's main file types.
        Contents = BuildContents(card);

        // 标签：主标签优先，再补候选标签（去重）
        Tags.Clear();
        // Tags are cleared and refilled rather than merged, so edits made only in the collection
        // are lost on Refresh.
        foreach (var t in DisplayTags(card))
        {
            Tags.Add(t);
        }
    }

    /// <summary>标题带着素材文件的扩展名（贴图/模型本身），或者名字里看不出是封面/截图时，当它是缩略图，不拼网格。</summary>
    private static bool LooksLikeThumbnail(string sourcePath) =>
        Path.GetExtension(sourcePath).ToLowerInvariant() is
            ".prefab" or ".uasset" or ".fbx" or ".obj" or ".mat"
                or ".max" or ".glb" or ".dae" or ".3ds" or ".blend" or ".gltf"
        || !Regex.IsMatch(sourcePath, @"(cover|preview|screen|key|promo|thumb|banner|showcase|poster|overview)", RegexOptions.IgnoreCase);

    /// <summary>卡片上显示的标题：只去首尾空白，不再删 [作者]/(版本) 等包装。
    /// 早期版本为了压缩卡片空间删过包装，用户判断那是判断错了的延伸——展示就原样，
    /// 要短一点让用户改名；标题真瞎了（空的、全是随机串）的情形由识别阶段处理（AssetIntakeService.CleanTitle）。</summary>
    public static string DisplayTitle(AssetCard card) =>
        AssetIntakeService.CleanTitle(card.Title, card.LocalPath);

    // ─────────── 静态读取（也供 ViewModel 迁移期的小工具复用） ───────────

    internal static string? ListCover(LibraryEntry entry)
    {
        // 列表卡片先用包内预览图，没有再用别的图（旧版自动生成的封面不算）。
        var pack = entry.Images.Where(i => i.ImageType == "包内预览图" && File.Exists(i.ImagePath)).ToList();
        // The first package preview image that exists on disk wins.
        if (pack.Count > 0)
        {
            return pack[0].ImagePath;
        }
        // Falls back to the first existing user image, or to "" when there is none.
        return entry.Images.FirstOrDefault(i =>
            i.ImageType != "包内预览图" && !V1GeneratedCover.IsMatch(i.ImagePath) && File.Exists(i.ImagePath))?.ImagePath ?? "";
    }

    /// <summary>
    /// Uses the same rule as TypeText in Refresh, for callers that have only a card.
    /// </summary>
    internal static string TypeOf(AssetCard card)
        => card.AssetType is null or "不确定" or "Unknown" ? "" : card.AssetType.Trim();

    /// <summary>
    /// Gives the same short badge Refresh computes, but returns "" for every non-engine type.
    /// </summary>
    internal static string EngineBadgeOf(AssetCard card)
    {
        var version = card.SoftwareVersion?.Trim() ?? "";
        return card.SoftwareType switch
        {
            "Unity" => string.IsNullOrEmpty(version) ? "Unity" : $"Unity {ShortVersion(version)}",
            "UnrealEngine" => string.IsNullOrEmpty(version) ? "UE" : $"UE {ShortVersion(version)}",
            _ => "",
        };
    }

    private static string ShortVersion(string version)
    {
        // A version string starting with '{' is labeled "源码版" instead of being parsed.
        if (version.StartsWith('{'))
        {
            return "源码版";
        }
        // Keeps the first two numeric parts: "2022.3.10f1" becomes "2022.3" and "5.3.2" becomes
        // "5.3"; anything that doesn't match is returned unchanged.
        var m = Regex.Match(version, @"^(\d+)\.(\d+)");
        return m.Success ? $"{m.Groups[1].Value}.{m.Groups[2].Value}" : version;
    }

    /// <summary>Team B 能猜到的内容类型译名形状（Library/Classifier 的 TypeWords）；四个画图的 Analyzer 还会按
    /// 素材名字再具体一步。这通只是兜底——跟源头（Team B）对齐的是「猜得出来的词它也认得」，不是要取代它。</summary>
    internal static SymbolRegular SymbolForType(string type, AssetCard card)
    {
        // Substring match, ignoring case, against the type text only.
        bool Has(params string[] words) => words.Any(w => type.Contains(w, StringComparison.OrdinalIgnoreCase));

        // The first matching group wins, so a type such as "角色动画" gets Person24 rather than Run48.
        if (Has("角色", "人物", "怪物", "生物"))
        {
            return SymbolRegular.Person24;
        }
        if (Has("动作", "动画"))
        {
            return SymbolRegular.Run48;
        }
        if (Has("特效", "粒子"))
        {
            return SymbolRegular.Fire24;
        }
        if (Has("UI", "界面", "图标"))
        {
            return SymbolRegular.Window24;
        }
        // The single characters "音" and "声" match any type that contains them anywhere.
        if (Has("音", "声"))
        {
            return SymbolRegular.MusicNote124;
        }
        if (Has("插件", "工具", "脚本", "模板", "系统", "框架"))
        {
            return SymbolRegular.Wrench24;
        }
        if (Has("贴图", "材质", "纹理"))
        {
            return SymbolRegular.Image24;
        }
        if (Has("场景", "环境", "地形", "关卡", "建筑", "城市"))
        {
            return SymbolRegular.Map24;
        }
        if (Has("载具", "车"))
        {
            return SymbolRegular.Vehicle24;
        }
        if (Has("武器"))
        {
            return SymbolRegular.Crosshair16;
        }
        // With no keyword match, a card that has models, or a type mentioning models or props,
        // gets the cube and everything else gets the box.
        return card.HasModel || Has("模型", "道具")
            ? SymbolRegular.Cube24
            : SymbolRegular.Box24;
    }

    private static IReadOnlyList<ContentStat> BuildContents(AssetCard card)
    {
        // 内容分类：扩展名 → 统计，按固定顺序出「🧊 72  ✨ 30 ...」
        var ext = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Extensions are normalized first, so ".FBX" and "fbx" add into one "fbx" count.
        foreach (var (rawExt, rawCount) in card.MainFileTypes)
        {
            var e = rawExt.Trim().TrimStart('.').ToLowerInvariant();
            // GetValueOrDefault starts a new key at 0.
            ext[e] = ext.GetValueOrDefault(e) + rawCount;
        }
        // Each group sums the counts of its extensions: fbx 40 plus obj 32 gives "模型" 72, and
        // groups with a total of 0 are dropped.
        return ContentGroups
            .Select(g => new ContentStat(g.Name, g.Exts.Sum(e => ext.GetValueOrDefault(e)), g.Symbol))
            .Where(s => s.Count > 0)
            .ToList();
    }

    /// <summary>可清理项（识别结果里第一条写着「建议」的之后的各句，前面的「自动识别结果」是状态不是建议）。</summary>
    internal static IReadOnlyList<string> BuildTips(string? summary)
    {
        // A blank summary has no tips.
        if (string.IsNullOrWhiteSpace(summary))
        {
            return Array.Empty<string>();
        }
        // Only the text after the first "建议" is used; a summary without it yields no tips.
        var i = summary.IndexOf("建议", StringComparison.Ordinal);
        if (i < 0)
        {
            return Array.Empty<string>();
        }
        // i + 2 skips the two characters of "建议". For "自动识别结果。建议删除示例场景；清理空文件夹。" the result is
        // "删除示例场景" and "清理空文件夹", capped at four entries.
        return summary[(i + 2)..]
            .Split(['；', ';', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(t => t.TrimEnd('。', '.').Trim())
            .Where(t => t.Length > 0 && !t.StartsWith("自动识别结果", StringComparison.Ordinal))
            .Take(4)
            .ToList();
    }

    /// <summary>
    /// Order is primary tags, then ZhTags, then secondary tags; Distinct keeps the first spelling
    /// of any tag that differs only in case.
    /// </summary>
    private static IEnumerable<string> DisplayTags(AssetCard card)
        => card.PrimaryZhTags.Concat(card.ZhTags).Concat(card.SecondaryZhTags)
            .Select(t => t.Trim())
            .Where(t => t.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase);
}
