/*
 * Turns one surface photo into a set of PBR texture maps through a three-step wizard: load and
 * inspect the image, tune parameters against a live preview, then export the maps into a chosen
 * folder. Step 1 validates a path and records its metadata and thumbnail. Step 2 parameter changes
 * call TriggerPbrRegeneration, which rebuilds a map set from a preview-sized buffer capped at 512
 * pixels per edge and caches it; view-only changes such as switching the shown map or moving the
 * light re-render that cached set without regenerating it. Export-related changes call
 * RefreshExportPlan, which rebuilds the planned file list and the step 2 → 3 gate. Export hands
 * the source path, not the preview buffer, to SingleImagePbrProcessor.ExportAsync. Three
 * cancellation sources share one swap-and-cancel pattern: only the run that still owns its source
 * may clear busy flags or status text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroLio.App.Services;
using BraroLio.App.ViewModels.Toolbox;
using BraroLio.Core.Cleanup;
using BraroLio.Core.Imaging;
using BraroLio.Core.Projects;
using Wpf.Ui.Abstractions.Controls;
using Wpf.Ui.Controls;

namespace BraroLio.App.ViewModels.Pages;

/// <summary>
/// 「原图 → PBR 材质贴图」单张导出工具（三步向导，复用 <see cref="ToolStepViewModelBase"/>）：
/// 第 1 步登记一张原图 → 第 2 步调参数 + 实时预览（带光立体预览 / 各通道贴图）→ 第 3 步导出全套贴图 + 引擎用法。
///
/// 设计要点：
/// - <b>View 导向（非原始通道）</b>：左侧用户只选「导出哪些贴图」，右侧提供「带光立体预览」和各独立贴图预览。
/// - <b>引擎规范</b>：Unity 管线使用 <c>PbrNormalConvention.OpenGL</c> 法线，Unreal 管线使用 DirectX 法线。
/// - <b>导出到项目</b>：用户可一步选中某个项目目录，
///   工具会把贴图放进 <c>Assets/Textures/&lt;材质名&gt;/</c>（Unity）或 <c>Content/Textures/&lt;材质名&gt;/</c>（Unreal）。
/// </summary>
public sealed partial class SingleImagePbrViewModel : ToolStepViewModelBase, INavigationAware
{
    // 预览图边长上限（像素）。
    private const int PreviewMaxEdge = 512;

    /// <summary>
    /// Feature identifier this tool supplies to ToolStepViewModelBase.
    /// </summary>
    protected override string UsageFeatureId => "tool.single_pbr";

    /// <summary>
    /// Used for metadata inspection, thumbnail and preview loading, and is passed to ExportAsync
    /// for the real export.
    /// </summary>
    private readonly ImageService _images;
    private readonly AppSettingsService _settings;
    /// <summary>
    /// Source of the step 3 project list, read in LoadAvailableProjectsAsync.
    /// </summary>
    private readonly ProjectStore _projects;
    /// <summary>
    /// The constructor subscribes to its ConfigUpdated event so that IsDiscoverEnabled is re-raised
    /// whenever the configuration changes.
    /// </summary>
    private readonly DiscoverNavigator _discoverNavigator;

    /// <summary>配套推荐入口是否可用。</summary>
    public bool IsDiscoverEnabled => _discoverNavigator.IsDiscoverEnabled;

    /// <summary>
    /// Opens the free-materials entry through the navigator; IsDiscoverEnabled can be bound to show
    /// or hide it.
    /// </summary>
    [RelayCommand]
    private void OpenDiscoverFreeMaterials() => _discoverNavigator.OpenFreeMaterials();

    // 异步任务取消源；每次触发新任务前会先 Cancel 旧任务再开新任务。
    private CancellationTokenSource? _loadCts;
    /// <summary>
    /// Owned by the current full regeneration. TriggerPbrRegeneration swaps in a new source;
    /// RegeneratePreviewAsync clears this field in its finally block only if it is still the owner.
    /// </summary>
    private CancellationTokenSource? _generateCts;
    /// <summary>
    /// Owned by the current view-only render. A full regeneration also cancels it and sets it to
    /// null, so an older view render cannot overwrite the preview with stale maps.
    /// </summary>
    private CancellationTokenSource? _renderViewCts;

    // 缓存：RGBA 原图（按文件路径）、原图预览位图、完整 PBR 贴图集（按参数）。
    // 用于实现「调参数 → 瞬间重渲染」与「切换视角 → 无需重算」。
    private string? _cachedBaseImagePath;
    /// <summary>
    /// Holds the LoadPreview result at PreviewMaxEdge, so it is a reduced buffer rather than the
    /// full-resolution image; it is valid only while _cachedBaseImagePath equals the current source
    /// path.
    /// </summary>
    private ImageBuffer? _cachedBaseImage;
    /// <summary>
    /// Bitmap of _cachedBaseImage, kept so that "compare with original" can reuse it without
    /// converting again.
    /// </summary>
    private BitmapSource? _cachedOriginalPreviewBitmap;
    /// <summary>
    /// The last generated map set. It stays null until the first regeneration succeeds, and
    /// TriggerViewOnlyRender does nothing while it is null.
    /// </summary>
    private SingleImagePbrMapSet? _cachedMapSet;

    // 当前「导出计划」：根据勾选项 + 目标目录推演出来的最终文件清单。
    // 开始导出前用它确认将被覆盖的文件。
    private PbrPipelineExportPlan? _currentExportPlan;

    /// <summary>可勾选的输出格式（沿用图片工具箱里「PNG / JPG / TGA / BMP」四件套）。</summary>
    public IReadOnlyList<SinglePbrFormatChoice> OutputFormatOptions { get; } = new[]
    {
        new SinglePbrFormatChoice(ImageFileFormat.Png, "PNG（无损 / 支持 16 位高度）"),
        new SinglePbrFormatChoice(ImageFileFormat.Tga, "TGA（引擎常用 / 无损 RLE）"),
        new SinglePbrFormatChoice(ImageFileFormat.Jpg, "JPG（体积较小 / 有损）"),
        new SinglePbrFormatChoice(ImageFileFormat.Bmp, "BMP（无压缩位图）")
    };

    /// <summary>第 3 步「选项目」下拉候选（已加载 + 文件夹存在）。</summary>
    public ObservableCollection<SinglePbrProjectChoice> AvailableProjects { get; } = new();

    /// <summary>第 3 步「导出计划」清单（实时重算，填充在「将生成哪些文件」段）。</summary>
    public ObservableCollection<PbrPipelineOutputItemPlan> PlannedOutputFiles { get; } = new();

    /// <summary>
    /// Rebuilt from the export plan's checklist on every RefreshExportPlan call.
    /// </summary>
    public ObservableCollection<string> EngineImportChecklist { get; } = new();

    /// <summary>
    /// These step texts override the base wizard labels. Step1NextButtonText is also interpolated
    /// into footer hints, so editing it changes those messages too.
    /// </summary>
    public override string Step1Title => "选一张图";
    public override string Step1Subtitle => "拖入或选择一张材质表面图片";
    public override string Step2Title => "调参数与打光预览";
    public override string Step2Subtitle => "调节凹凸、四方连续，选管线准备导出";
    public override string Step3Title => "导出与结果";
    public override string Step3Subtitle => "查看生成的贴图与进引擎用法";

    public override string Step1NextButtonText => "下一步：调参数与打光预览";
    public override string Step2ExecuteButtonText => "生成并导出全套贴图";
    public override string ResetButtonText => "再做一张";

    // ---------------- 顶部引导条 ----------------

    public bool IsGuideCollapsed => !IsGuideExpanded;

    /// <summary>
    /// Derived from SourceImagePath; the NotifyPropertyChangedFor attribute on _sourceImagePath
    /// raises it together with ShowNoSourceState.
    /// </summary>
    public bool HasSourceImage => !string.IsNullOrWhiteSpace(SourceImagePath);

    public bool ShowNoSourceState => !HasSourceImage;

    /// <summary>
    /// Depends on IsStep1 and IsBusy but is raised explicitly only in OnEnteredStepAsync.
    /// DropFilesAsync also checks it, so drops are ignored outside step 1 or while busy.
    /// </summary>
    public bool CanEditSource => IsStep1 && !IsBusy;

    // ---------------- Step 1 源图 ----------------

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsGuideCollapsed))]
    private bool _isGuideExpanded;

    /// <summary>
    /// Set to the full path only after inspection succeeds, and set to null by ClearSourceImage.
    /// TriggerPbrRegeneration does nothing while it is blank.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSourceImage), nameof(ShowNoSourceState))]
    private string? _sourceImagePath;

    [ObservableProperty]
    private string _sourceFileName = string.Empty;

    [ObservableProperty]
    private string _sourceDirectoryHint = string.Empty;

    [ObservableProperty]
    private string _sourceMetaSummary = string.Empty;

    [ObservableProperty]
    private BitmapSource? _sourceThumbnailBitmap;

    /// <summary>
    /// True when the inspected metadata reports that the size is not a power of two.
    /// </summary>
    [ObservableProperty]
    private bool _isNonPowerOfTwoSource;

    /// <summary>
    /// True for any depth above 8 bits per channel, for example a 16-bit PNG.
    /// </summary>
    [ObservableProperty]
    private bool _is16BitSource;

    /// <summary>
    /// Set to true at the start of every load. Only the load that still owns _loadCts sets it back
    /// to false, so a superseded load cannot hide the indicator of a newer one.
    /// </summary>
    [ObservableProperty]
    private bool _isInspecting;

    [ObservableProperty]
    private string _inspectStatusText = string.Empty;

    /// <summary>
    /// Full source dimensions from inspection, or zero after clearing. UpdatePreviewHeaderAndHint
    /// compares them with the preview size to tell the user that export uses the larger original.
    /// </summary>
    private int _sourceWidth;
    private int _sourceHeight;

    // ---------------- Step 2 参数 ----------------

    [ObservableProperty]
    private SinglePbrMaterialPreset _activePreset = SinglePbrMaterialPreset.Balanced;

    /// <summary>
    /// Each step 2 parameter below has a partial On…Changed hook near the end of the class. Slider
    /// values debounce their regeneration and toggles regenerate immediately. Percent-valued fields
    /// are divided by 100 in BuildGeneratorOptions.
    /// </summary>
    [ObservableProperty]
    private bool _makeSeamless;

    /// <summary>
    /// Percent on the UI side; the default 20 becomes a SeamlessBlendWidth of 0.20 for the
    /// generator.
    /// </summary>
    [ObservableProperty]
    private double _seamlessBlendWidthPercent = 20;

    /// <summary>
    /// Starts at 0%, which means no flattening of uneven lighting until a preset or the user raises
    /// it.
    /// </summary>
    [ObservableProperty]
    private double _lightFlattenPercent;

    /// <summary>
    /// Initial weights 0.45 / 0.35 / 0.20 add up to 1.0. The Balanced preset replaces them with the
    /// SingleImagePbrOptions defaults, which may differ from these field initialisers.
    /// </summary>
    [ObservableProperty]
    private double _heightBaseWeight = 0.45;

    [ObservableProperty]
    private double _heightMidDetailWeight = 0.35;

    [ObservableProperty]
    private double _heightFineDetailWeight = 0.20;

    [ObservableProperty]
    private double _heightContrast = 1.15;

    [ObservableProperty]
    private double _heightBias;

    [ObservableProperty]
    private bool _invertHeight;

    /// <summary>
    /// Unlike the other generator inputs, a change here does not regenerate;
    /// OnNormalConventionChanged only re-renders the normal view. OnOutputPipelineChanged also sets
    /// this value for the Unity and Unreal pipelines.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOpenGlNormal), nameof(IsDirectXNormal))]
    private PbrNormalConvention _normalConvention = PbrNormalConvention.OpenGL;

    /// <summary>
    /// True selects PbrNormalKernel.Scharr and false selects Sobel in BuildGeneratorOptions.
    /// </summary>
    [ObservableProperty]
    private bool _useScharrKernel = true;

    [ObservableProperty]
    private double _normalStrength = 2.5;

    [ObservableProperty]
    private double _normalSmoothRadius = 0.5;

    [ObservableProperty]
    private double _aoStrength = 1.0;

    /// <summary>
    /// Percent value; 2.5 becomes an AoRadius of 0.025.
    /// </summary>
    [ObservableProperty]
    private double _aoRadiusPercent = 2.5;

    [ObservableProperty]
    private double _aoContrast = 1.2;

    [ObservableProperty]
    private double _roughnessBase = 0.55;

    [ObservableProperty]
    private double _roughnessDetailWeight = 0.65;

    [ObservableProperty]
    private double _roughnessContrast = 1.15;

    [ObservableProperty]
    private bool _invertRoughness;

    /// <summary>
    /// Selects how metallic is derived. The mode chips, the MetalRust preset and the metallic
    /// preview explanation text all depend on it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNonMetallicMode), nameof(IsUniformMetallicMode), nameof(IsLuminanceMaskMetallicMode))]
    private PbrMetallicMode _metallicMode = PbrMetallicMode.NonMetallic;

    [ObservableProperty]
    private double _metallicUniformValue;

    /// <summary>
    /// Only the MetalRust preset lowers this threshold, to 0.5; the other hand-written presets keep
    /// 0.65.
    /// </summary>
    [ObservableProperty]
    private double _metallicThreshold = 0.65;

    // 打光预览参数
    [ObservableProperty]
    private double _lightAzimuthDegrees = 90;

    [ObservableProperty]
    private double _lightElevationDegrees = 48;

    [ObservableProperty]
    private double _lightIntensity = 1.35;

    /// <summary>
    /// Passed to the lit preview through BuildLitPreviewSettings; toggling it re-renders
    /// immediately, but only while the lit view is shown.
    /// </summary>
    [ObservableProperty]
    private bool _heightParallaxShadow = true;

    // 预览状态
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLitPreviewMode), nameof(IsBaseColorView), nameof(IsHeightView),
        nameof(IsNormalView), nameof(IsAoView), nameof(IsRoughnessView), nameof(IsSmoothnessView), nameof(IsMetallicView))]
    private PbrPreviewMapKind _selectedPreviewKind = PbrPreviewMapKind.LitSurface;

    /// <summary>
    /// Set from the cached original bitmap, and reassigned only when the reference differs, to
    /// avoid needless change notifications.
    /// </summary>
    [ObservableProperty]
    private BitmapSource? _previewOriginalBitmap;

    [ObservableProperty]
    private BitmapSource? _previewProcessedBitmap;

    [ObservableProperty]
    private bool _showOriginalPreview;

    /// <summary>
    /// Set to true at the start of every regeneration and cleared only by the regeneration that
    /// still owns _generateCts.
    /// </summary>
    [ObservableProperty]
    private bool _isRenderingPreview;

    /// <summary>
    /// Also receives the text of a failed regeneration, so the caption doubles as the preview error
    /// line.
    /// </summary>
    [ObservableProperty]
    private string _previewCaption = string.Empty;

    [ObservableProperty]
    private string _previewMapExplanation = string.Empty;

    // ---------------- Step 3 管线与导出位置 ----------------

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsUnityStandardPipeline), nameof(IsUnityHdrpPipeline),
        nameof(IsUnrealOrmPipeline), nameof(IsStandardMapsPipeline),
        nameof(ShowUnityStandardMirrorOption), nameof(OutputPipelineDescription))]
    private PbrTargetPipeline _outputPipeline = PbrTargetPipeline.UnityStandardMetallic;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSourceDestination), nameof(IsProjectDestination), nameof(IsCustomDestination))]
    private SinglePbrOutputDestination _outputDestination = SinglePbrOutputDestination.SourceFolder;

    /// <summary>
    /// Selecting a project resets the manual-subfolder flag, picks the pipeline that matches the
    /// project's engine, and suggests Textures/&lt;material&gt;.
    /// </summary>
    [ObservableProperty]
    private SinglePbrProjectChoice? _selectedProject;

    [ObservableProperty]
    private bool _hasAvailableProjects;

    [ObservableProperty]
    private string _customOutputDirectory = string.Empty;

    /// <summary>
    /// Holds either the suggested Textures folder or a folder the user picked by hand.
    /// ResolveOutputDirectory uses it as is, without adding a material folder.
    /// </summary>
    [ObservableProperty]
    private string _projectOutputDirectory = string.Empty;

    /// <summary>
    /// For source and custom destinations, ResolveOutputDirectory appends the material folder. For
    /// project destinations, the suggested directory includes it only while no folder has been
    /// picked by hand.
    /// </summary>
    [ObservableProperty]
    private bool _createMaterialSubfolder = true;

    /// <summary>
    /// Replaced with the source file name, without its extension, on every successful load; a blank
    /// value becomes "Material" in BuildExportOptions.
    /// </summary>
    [ObservableProperty]
    private string _materialName = "Material";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowTgaRleOption), nameof(Show16BitHeightOption))]
    private SinglePbrFormatChoice _selectedOutputFormat;

    [ObservableProperty]
    private bool _includeBaseColor = true;

    [ObservableProperty]
    private bool _includeNormal = true;

    [ObservableProperty]
    private bool _includePbrMaps = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Show16BitHeightOption))]
    private bool _includeHeight = true;

    /// <summary>
    /// The option is only offered when IncludeHeight is on and ImageFormatHelper reports 16-bit
    /// support for the selected format.
    /// </summary>
    [ObservableProperty]
    private bool _height16Bit = true;

    [ObservableProperty]
    private bool _tgaUseRle = true;

    /// <summary>
    /// Exposed only while the Unity Standard pipeline is selected, but it is copied into the export
    /// options whatever the pipeline.
    /// </summary>
    [ObservableProperty]
    private bool _unityStandardMirrorRgbMetallic;

    /// <summary>
    /// When on, CanStartExecutionAsync asks ConfirmOverwriteBackupSpaceAsync about the plan's
    /// FilesToOverwrite before export starts.
    /// </summary>
    [ObservableProperty]
    private bool _overwriteExistingWithBackup;

    [ObservableProperty]
    private string _resolvedOutputDirectoryText = string.Empty;

    [ObservableProperty]
    private string _exportPlanSummaryText = string.Empty;

    [ObservableProperty]
    private bool _hasFilesToOverwrite;

    [ObservableProperty]
    private string _overwriteWarningText = string.Empty;

    /// <summary>记录用户是否在第 3 步手动选过项目子目录；若没选，材质名或子文件夹开关变化时自动重算建议目录。</summary>
    private bool _projectDirectoryManuallyPicked;

    public SingleImagePbrViewModel(
        IDialogService dialogs,
        ImageService images,
        AppSettingsService settings,
        ProjectStore projects,
        DiscoverNavigator discoverNavigator) : base(dialogs)
    {
        // Dependencies are stored before any call below reads them; the bottom calls need
        // _settings and the option list.
        _images = images;
        _settings = settings;
        _projects = projects;
        _discoverNavigator = discoverNavigator;
        // Re-raises the computed IsDiscoverEnabled, since the navigator's state has no other route
        // into this view model's notifications.
        _discoverNavigator.ConfigUpdated += (_, _) => OnPropertyChanged(nameof(IsDiscoverEnabled));

        // The guide starts open unless it was dismissed and saved earlier; DismissGuide and
        // ToggleGuide persist the flag.
        IsGuideExpanded = !settings.Current.SingleImagePbrGuideDismissed;
        _selectedOutputFormat = OutputFormatOptions[0];
        // Called without preview dimensions, so the caption is just the view name.
        UpdatePreviewHeaderAndHint();
        // With no source and the default SourceFolder destination, the plan falls back to
        // Environment.CurrentDirectory and CanAdvanceFromStep2 ends up false.
        RefreshExportPlan();
    }

    // ==================== 打光参数派生属性 ====================

    public string LightAzimuthText =>
        $"{LightAzimuthDegrees:0}°（{DescribeAzimuth(LightAzimuthDegrees)}）";

    public string LightElevationText => $"{LightElevationDegrees:0}°";

    public string LightIntensityText => $"{LightIntensity:0.00}×";

    // ---------------- 管线分组选义 ----------------

    public bool IsUnityStandardPipeline
    {
        // Radio-style wrapper: setting it to false is ignored, because choosing another radio sets
        // the enum, and NotifyPropertyChangedFor on _outputPipeline raises all four flags.
        get => OutputPipeline == PbrTargetPipeline.UnityStandardMetallic;
        set { if (value) OutputPipeline = PbrTargetPipeline.UnityStandardMetallic; }
    }

    public bool IsUnityHdrpPipeline
    {
        get => OutputPipeline == PbrTargetPipeline.UnityHdrpMaskMap;
        set { if (value) OutputPipeline = PbrTargetPipeline.UnityHdrpMaskMap; }
    }

    public bool IsUnrealOrmPipeline
    {
        get => OutputPipeline == PbrTargetPipeline.UnrealOrm;
        set { if (value) OutputPipeline = PbrTargetPipeline.UnrealOrm; }
    }

    public bool IsStandardMapsPipeline
    {
        get => OutputPipeline == PbrTargetPipeline.StandardMaps;
        set { if (value) OutputPipeline = PbrTargetPipeline.StandardMaps; }
    }

    /// <summary>镜像开关仅在 Unity Standard 管线下显示。</summary>
    public bool ShowUnityStandardMirrorOption => OutputPipeline == PbrTargetPipeline.UnityStandardMetallic;

    /// <summary>
    /// Read from the processor's preset table each time it is requested; it is raised when
    /// OutputPipeline changes.
    /// </summary>
    public string OutputPipelineDescription => SingleImagePbrProcessor.GetPipelinePresetInfo(OutputPipeline).Description;

    // ---------------- 输出位置分组单选 ----------------

    public bool IsSourceDestination
    {
        // Same radio pattern as the pipeline flags, backed by OutputDestination.
        get => OutputDestination == SinglePbrOutputDestination.SourceFolder;
        set { if (value) OutputDestination = SinglePbrOutputDestination.SourceFolder; }
    }

    public bool IsProjectDestination
    {
        get => OutputDestination == SinglePbrOutputDestination.ProjectFolder;
        set { if (value) OutputDestination = SinglePbrOutputDestination.ProjectFolder; }
    }

    public bool IsCustomDestination
    {
        get => OutputDestination == SinglePbrOutputDestination.CustomFolder;
        set { if (value) OutputDestination = SinglePbrOutputDestination.CustomFolder; }
    }

    /// <summary>
    /// Raised through NotifyPropertyChangedFor on _selectedOutputFormat.
    /// </summary>
    public bool ShowTgaRleOption => SelectedOutputFormat.Format == ImageFileFormat.Tga;

    /// <summary>
    /// Depends on both IncludeHeight and the format, so both backing fields name it in
    /// NotifyPropertyChangedFor.
    /// </summary>
    public bool Show16BitHeightOption => IncludeHeight && ImageFormatHelper.Supports16BitOutput(SelectedOutputFormat.Format);

    // 预设材质 chip 互斥
    public bool IsPresetBalanced
    {
        // Setting a preset chip to true applies the whole preset rather than just flipping
        // ActivePreset; ActivePreset has no NotifyPropertyChangedFor, so ApplyMaterialPreset
        // raises these flags itself.
        get => ActivePreset == SinglePbrMaterialPreset.Balanced;
        set { if (value) ApplyMaterialPreset(SinglePbrMaterialPreset.Balanced); }
    }

    public bool IsPresetBrickStone
    {
        get => ActivePreset == SinglePbrMaterialPreset.BrickStone;
        set { if (value) ApplyMaterialPreset(SinglePbrMaterialPreset.BrickStone); }
    }

    public bool IsPresetWoodFloor
    {
        get => ActivePreset == SinglePbrMaterialPreset.WoodFloor;
        set { if (value) ApplyMaterialPreset(SinglePbrMaterialPreset.WoodFloor); }
    }

    public bool IsPresetFabricDirt
    {
        get => ActivePreset == SinglePbrMaterialPreset.FabricDirt;
        set { if (value) ApplyMaterialPreset(SinglePbrMaterialPreset.FabricDirt); }
    }

    public bool IsPresetMetalRust
    {
        get => ActivePreset == SinglePbrMaterialPreset.MetalRust;
        set { if (value) ApplyMaterialPreset(SinglePbrMaterialPreset.MetalRust); }
    }

    // 百分比 Text（让 Slider 旁边实时显示当前值）
    public string SeamlessBlendWidthText => $"{SeamlessBlendWidthPercent:0}%";

    public string LightFlattenPercentText => $"{LightFlattenPercent:0}%";

    public bool IsOpenGlNormal
    {
        get => NormalConvention == PbrNormalConvention.OpenGL;
        set { if (value) NormalConvention = PbrNormalConvention.OpenGL; }
    }

    public bool IsDirectXNormal
    {
        get => NormalConvention == PbrNormalConvention.DirectX;
        set { if (value) NormalConvention = PbrNormalConvention.DirectX; }
    }

    /// <summary>
    /// Weights are fractions shown as percent, for example 0.45 → "45%".
    /// </summary>
    public string HeightBaseWeightText => $"{HeightBaseWeight * 100:0}%";

    public string HeightMidWeightText => $"{HeightMidDetailWeight * 100:0}%";

    public string HeightFineWeightText => $"{HeightFineDetailWeight * 100:0}%";

    public string HeightContrastText => $"{HeightContrast:0.00}×";

    /// <summary>
    /// Three-part format: 0.1 → "+0.10", -0.05 → "-0.05", 0 → "0.00".
    /// </summary>
    public string HeightBiasText => $"{HeightBias:+0.00;-0.00;0.00}";

    public string NormalStrengthText => $"{NormalStrength:0.0}";

    public string NormalSmoothRadiusText => $"{NormalSmoothRadius:0.0} px";

    // 金属度模式互斥 chip
    public bool IsNonMetallicMode
    {
        // Radio wrapper over MetallicMode, raised through the attribute on _metallicMode.
        get => MetallicMode == PbrMetallicMode.NonMetallic;
        set { if (value) MetallicMode = PbrMetallicMode.NonMetallic; }
    }

    public bool IsUniformMetallicMode
    {
        get => MetallicMode == PbrMetallicMode.Uniform;
        set { if (value) MetallicMode = PbrMetallicMode.Uniform; }
    }

    public bool IsLuminanceMaskMetallicMode
    {
        get => MetallicMode == PbrMetallicMode.LuminanceMask;
        set { if (value) MetallicMode = PbrMetallicMode.LuminanceMask; }
    }

    public string AoStrengthText => $"{AoStrength:0.0}";

    public string AoRadiusText => $"{AoRadiusPercent:0.0}%";

    public string AoContrastText => $"{AoContrast:0.00}×";

    /// <summary>
    /// Fraction shown as percent: 0.55 → "55%".
    /// </summary>
    public string RoughnessBaseText => $"{RoughnessBase * 100:0}%";

    public string RoughnessDetailText => $"{RoughnessDetailWeight * 100:0}%";

    public string RoughnessContrastText => $"{RoughnessContrast:0.00}×";

    public string MetallicUniformText => $"{MetallicUniformValue * 100:0}%";

    public string MetallicThresholdText => $"{MetallicThreshold * 100:0}%";

    // 预览视图互斥 chip
    public bool IsLitPreviewMode
    {
        // Preview view chips: each setter acts only on true and writes SelectedPreviewKind, whose
        // hook renders the new view.
        get => SelectedPreviewKind == PbrPreviewMapKind.LitSurface;
        set { if (value) SelectedPreviewKind = PbrPreviewMapKind.LitSurface; }
    }

    public bool IsBaseColorView
    {
        get => SelectedPreviewKind == PbrPreviewMapKind.BaseColor;
        set { if (value) SelectedPreviewKind = PbrPreviewMapKind.BaseColor; }
    }

    public bool IsHeightView
    {
        get => SelectedPreviewKind == PbrPreviewMapKind.Height;
        set { if (value) SelectedPreviewKind = PbrPreviewMapKind.Height; }
    }

    public bool IsNormalView
    {
        get => SelectedPreviewKind == PbrPreviewMapKind.Normal;
        set { if (value) SelectedPreviewKind = PbrPreviewMapKind.Normal; }
    }

    public bool IsAoView
    {
        get => SelectedPreviewKind == PbrPreviewMapKind.AmbientOcclusion;
        set { if (value) SelectedPreviewKind = PbrPreviewMapKind.AmbientOcclusion; }
    }

    public bool IsRoughnessView
    {
        get => SelectedPreviewKind == PbrPreviewMapKind.Roughness;
        set { if (value) SelectedPreviewKind = PbrPreviewMapKind.Roughness; }
    }

    public bool IsSmoothnessView
    {
        get => SelectedPreviewKind == PbrPreviewMapKind.Smoothness;
        set { if (value) SelectedPreviewKind = PbrPreviewMapKind.Smoothness; }
    }

    public bool IsMetallicView
    {
        get => SelectedPreviewKind == PbrPreviewMapKind.Metallic;
        set { if (value) SelectedPreviewKind = PbrPreviewMapKind.Metallic; }
    }

    // ==================== 导航 ====================

    public async Task OnNavigatedToAsync()
    {
        // Projects load once per instance: _projectsLoaded becomes true only after a successful
        // load, so a failed load is retried on the next visit.
        if (!_projectsLoaded) await LoadAvailableProjectsAsync();
    }

    public Task OnNavigatedFromAsync()
    {
        // Leaving the page cancels loading, regeneration and view rendering; each owner then
        // disposes its own source.
        CancelAllTasks();
        return Task.CompletedTask;
    }

    // ==================== 引导条 ====================

    [RelayCommand]
    private void DismissGuide()
    {
        // Saves the dismissal immediately, so the guide stays collapsed in later sessions.
        IsGuideExpanded = false;
        _settings.Current.SingleImagePbrGuideDismissed = true;
        _settings.Save();
    }

    [RelayCommand]
    private void ToggleGuide()
    {
        // Each toggle persists the inverse of the new state, so an expanded guide also clears the
        // dismissed flag.
        IsGuideExpanded = !IsGuideExpanded;
        _settings.Current.SingleImagePbrGuideDismissed = !IsGuideExpanded;
        _settings.Save();
    }

    // ==================== Step 生命周期 ====================

    protected override async Task OnEnteredStepAsync(ToolWizardStep step)
    {
        // CanEditSource depends on the current step and nothing else raises it, so it is re-raised
        // on every step entry.
        OnPropertyChanged(nameof(CanEditSource));

        // Entering step 2 makes sure projects are loaded, refreshes the header and plan, then
        // regenerates without the 65 ms debounce so the preview appears at once.
        if (step == ToolWizardStep.ConfigureAndPreview)
        {
            if (!_projectsLoaded) await LoadAvailableProjectsAsync();
            UpdatePreviewHeaderAndHint();
            RefreshExportPlan();
            TriggerPbrRegeneration(immediate: true);
            FooterHint = "调整好效果后，在右侧下方选目标引擎管线与保存位置，点击「生成并导出全套贴图」。";
        }
        else if (step == ToolWizardStep.SelectSource)
        {
            // Going back to step 1 stops preview work, but leaves a running image load alone.
            _generateCts?.Cancel();
            _renderViewCts?.Cancel();
            FooterHint = HasSourceImage
                ? $"已选「{SourceFileName}」，点「{Step1NextButtonText}」调参数并旋转打光看效果。"
                : "拖入或选择一张材质表面图片即可开始生成全套 PBR 贴图。";
        }
    }

    /// <summary>
    /// Checks run in order, and the first failure shows a notice and returns false: source still on
    /// disk, at least one map selected, then a destination folder for the project and custom modes.
    /// </summary>
    protected override async Task<bool> CanStartExecutionAsync()
    {
        // File.Exists is checked again because the file may have been moved or deleted after step
        // 1 accepted it.
        if (string.IsNullOrWhiteSpace(SourceImagePath) || !File.Exists(SourceImagePath))
        {
            await DialogService.ShowNoticeAsync("找不到源图片", "请回到第 1 步重新选择一张有效的材质图片。", "知道了", InfoBarSeverity.Informational);
            return false;
        }

        if (!IncludeBaseColor && !IncludeNormal && !IncludePbrMaps && !IncludeHeight)
        {
            await DialogService.ShowNoticeAsync("还没勾选要导出的贴图", "请至少勾选一项要导出的贴图（如基础色、法线、PBR 质感图或高度图）。", "知道了", InfoBarSeverity.Informational);
            return false;
        }

        if (OutputDestination == SinglePbrOutputDestination.ProjectFolder && string.IsNullOrWhiteSpace(ProjectOutputDirectory))
        {
            await DialogService.ShowNoticeAsync("请先选择项目文件夹", "请先选择一个项目，或改用“原图所在文件夹 / 任意指定文件夹”。", "知道了", InfoBarSeverity.Informational);
            return false;
        }

        if (OutputDestination == SinglePbrOutputDestination.CustomFolder && string.IsNullOrWhiteSpace(CustomOutputDirectory))
        {
            await DialogService.ShowNoticeAsync("请先选择导出文件夹", "你选择了“任意指定文件夹”，请先点击「浏览…」选一个保存位置。", "知道了", InfoBarSeverity.Informational);
            return false;
        }

        // Reuses the plan from the last RefreshExportPlan call, and builds a fresh one only when
        // none has been computed.
        var plan = _currentExportPlan ?? SingleImagePbrProcessor.BuildExportPlan(BuildExportOptions());
        // The backup confirmation applies only when overwriting with backup is enabled; declining
        // cancels the execution.
        if (OverwriteExistingWithBackup && !await ConfirmOverwriteBackupSpaceAsync(plan.FilesToOverwrite, "已有贴图"))
            return false;

        return true;
    }

    protected override async Task OnExecuteAsync(CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(SourceImagePath)) return;

        // Both option sets are captured before the reservation await, so later UI changes do not
        // affect this export.
        var genOptions = BuildGeneratorOptions();
        var exportOptions = BuildExportOptions();

        // A null reservation, or cancellation while waiting for it, sends the wizard back to step
        // 2 without writing anything; `using` releases the reservation when the method ends.
        using var projectWrite = await ProjectWorkReservation.TryHoldAsync(exportOptions.OutputDirectory, null);
        if (projectWrite == null || ct.IsCancellationRequested)
        {
            CurrentStep = ToolWizardStep.ConfigureAndPreview;
            return;
        }
        projectWrite.Activate();

        // Progress<T> reports through the context it was created on, so ReportProgress can update
        // bound properties.
        var progress = new Progress<ImageBatchProgress>(p => ReportProgress(p.Completed, p.Total, p.CurrentFileName));
        // The export receives the source path and the generator options, not the cached preview
        // buffer or map set.
        var result = await SingleImagePbrProcessor.ExportAsync(_images, SourceImagePath, genOptions, exportOptions, progress, ct);

        // Each written file becomes a succeeded result row with its file name, its display name
        // plus engine hint, its formatted size and its full path.
        var items = result.Files
            .Select(f => new ToolResultItem(
                Path.GetFileName(f.FilePath),
                f.DisplayName + " · " + f.EngineUsageHint,
                BatchItemStatus.Succeeded,
                ByteSize.Format(f.OutputBytes),
                f.FilePath))
            .ToList();

        var outputDirectory = exportOptions.OutputDirectory;
        var pipelineInfo = SingleImagePbrProcessor.GetPipelinePresetInfo(exportOptions.Pipeline);
        // Joining with "\n• " while the template adds the first bullet gives, for ["A","B"], "•
        // A\n• B".
        var checklist = string.Join("\n• ", pipelineInfo.EngineImportChecklist);
        var detail = result.Succeeded
            ? $"已按「{pipelineInfo.ShortTitle}」规范输出 {result.Files.Count} 张贴图到：{outputDirectory}\n\n放进引擎后请核对：\n• {checklist}"
            : result.ErrorMessage ?? "导出未能完成，请检查目标目录写入权限或磁盘空间。";
        // A failed export counts as one failure, however many maps were planned.
        var failedCount = result.Succeeded ? 0 : 1;

        // The summary title is passed only on success; on failure the detail carries ErrorMessage
        // or a generic disk or permission hint.
        ApplyCustomResult(
            items,
            result.Files.Count,
            0,
            failedCount,
            result.WasCancelled,
            result.BackupBatch,
            outputDirectory,
            result.Succeeded ? $"导出完成，共生成 {result.Files.Count} 张贴图" : null,
            detail);

        FooterHint = result.Succeeded
            ? "全部贴图已保存到指定文件夹；如覆盖了旧文件，可点上方「还原原文件」恢复。"
            : "导出中断或出错，请查看上方提示。";
    }

    /// <summary>
    /// Reset clears the source and the manual-folder flag, then rebuilds the plan; tuned parameters
    /// and destination settings are kept.
    /// </summary>
    protected override Task OnResetAsync()
    {
        _projectDirectoryManuallyPicked = false;
        ClearSourceImage();
        RefreshExportPlan();
        return Task.CompletedTask;
    }

    // ==================== 方向预设按钮（Top / TopRight / Right / BottomLeft / Bottom） ====================

    [RelayCommand]
    private void SetLightDirectionPreset(string preset)
    {
        // Azimuth follows DescribeAzimuth (0 right, 90 top, 270 bottom); an unknown preset string
        // leaves the light unchanged.
        switch (preset)
        {
            case "Top":
                LightAzimuthDegrees = 90;
                LightElevationDegrees = 45;
                break;
            case "TopRight":
                LightAzimuthDegrees = 45;
                LightElevationDegrees = 40;
                break;
            case "Right":
                LightAzimuthDegrees = 0;
                LightElevationDegrees = 35;
                break;
            case "BottomLeft":
                LightAzimuthDegrees = 225;
                LightElevationDegrees = 38;
                break;
            case "Bottom":
                LightAzimuthDegrees = 270;
                LightElevationDegrees = 40;
                break;
        }
    }

    // ==================== Step 1：拖入 / 选图 ====================

    [RelayCommand]
    private async Task PickSourceImageAsync()
    {
        var files = Dialogs.PickFiles(
            "选择一张材质表面图片",
            "常见贴图文件 (*.png;*.jpg;*.jpeg;*.tga;*.bmp)|*.png;*.jpg;*.jpeg;*.tga;*.bmp" +
            "|PNG 图片 (*.png)|*.png" +
            "|JPG 图片 (*.jpg;*.jpeg)|*.jpg;*.jpeg" +
            "|TGA 贴图 (*.tga)|*.tga" +
            "|BMP 位图 (*.bmp)|*.bmp" +
            "|所有支持图片 (*.png;*.jpg;*.jpeg;*.tga;*.bmp;*.tif;*.tiff;*.ico)|*.png;*.jpg;*.jpeg;*.tga;*.bmp;*.tif;*.tiff;*.ico",
            false);
        // An empty selection means the dialog was cancelled; otherwise only the first file is
        // loaded.
        if (files.Count == 0) return;
        await LoadImagePathAsync(files[0], ignoredExtraCount: false);
    }

    [RelayCommand]
    private Task DropFilesAsync(string[]? paths)
    {
        // Drops outside step 1, while busy, or with no paths are ignored, and a completed task is
        // returned.
        if (!CanEditSource || paths == null || paths.Length == 0) return Task.CompletedTask;
        return LoadFromPathsAsync(paths);
    }

    [RelayCommand]
    private void ClearSourceImage()
    {
        // Does nothing while the wizard is busy; otherwise it cancels every background task before
        // resetting source fields, caches and previews.
        if (IsBusy) return;
        CancelAllTasks();

        SourceImagePath = null;
        SourceThumbnailBitmap = null;
        SourceFileName = string.Empty;
        SourceDirectoryHint = string.Empty;
        SourceMetaSummary = string.Empty;
        IsNonPowerOfTwoSource = false;
        Is16BitSource = false;
        InspectStatusText = string.Empty;
        _sourceWidth = 0;
        _sourceHeight = 0;

        InvalidateCache();

        PreviewOriginalBitmap = null;
        PreviewProcessedBitmap = null;
        // Blocks the step 1 → 2 transition until a new image loads successfully.
        CanAdvanceFromStep1 = false;
        FooterHint = "拖入或选择一张材质表面图片即可开始生成全套 PBR 贴图。";
    }

    private void CancelAllTasks()
    {
        // Only cancels; the owning async method disposes each source in its own finally block.
        _loadCts?.Cancel();
        _generateCts?.Cancel();
        _renderViewCts?.Cancel();
    }

    private void InvalidateCache()
    {
        // Dropping the path forces the next regeneration to reload the preview buffer, and the
        // null map set disables view-only renders.
        _cachedBaseImagePath = null;
        _cachedBaseImage = null;
        _cachedOriginalPreviewBitmap = null;
        _cachedMapSet = null;
    }

    // ==================== 加载核心：路径 → 校验 → 缓存 → 预览 ====================

    /// <summary>从路径集合加载（支持拖入文件夹：会扫描其中的支持图片）。多张时只取第 1 张。</summary>
    public async Task LoadFromPathsAsync(IEnumerable<string> rawPaths)
    {
        // Blank entries are dropped first; if none remain, the method returns before touching
        // _loadCts.
        var candidates = rawPaths.Where(p => !string.IsNullOrWhiteSpace(p)).ToArray();
        if (candidates.Length == 0) return;

        var cts = new CancellationTokenSource();
        // Swap pattern: install the new source atomically, then cancel and dispose the one it
        // replaced, so the older load sees cancellation and stops updating the UI.
        var previous = Interlocked.Exchange(ref _loadCts, cts);
        previous?.Cancel();
        previous?.Dispose();
        var ct = cts.Token;

        try
        {
            IsInspecting = true;
            InspectStatusText = "正在查找支持的图片…";
            List<string> resolved;
            try
            {
                // Folder scanning runs on the thread pool under the same token, so a newer drop or
                // a page change can cancel it.
                resolved = await Task.Run(() =>
                    ImageService.CollectImageFiles(candidates, true, ct, null, 2), ct);
            }
            catch (OperationCanceledException)
            {
                // CompareExchange clears _loadCts only if this call still owns it; only then may
                // it reset the status line and busy flag.
                if (ReferenceEquals(Interlocked.CompareExchange(ref _loadCts, null, cts), cts))
                {
                    InspectStatusText = string.Empty;
                    IsInspecting = false;
                }
                return;
            }

            // Nothing supported was found: the owner shows the message and returns, and the
            // previous source stays as it was.
            if (resolved.Count == 0)
            {
                if (ReferenceEquals(Interlocked.CompareExchange(ref _loadCts, null, cts), cts))
                {
                    InspectStatusText = "没有找到支持的图片文件（支持 PNG / JPG / TGA / BMP / TIFF）。";
                    IsInspecting = false;
                }
                return;
            }

            // 交给单图加载前先释放本次占用的取消源
            Interlocked.CompareExchange(ref _loadCts, null, cts);

            // Only the first resolved image is used; the flag produces the message that the other
            // images were left out.
            await LoadImagePathAsync(resolved[0], ignoredExtraCount: resolved.Count > 1);
        }
        finally
        {
            cts.Dispose();
        }
    }

    /// <summary>
    /// Loads one image: inspects metadata and a 360-pixel thumbnail in the background, then
    /// publishes the source fields, invalidates caches for a new path, and sets the material name
    /// and plan.
    /// </summary>
    private async Task LoadImagePathAsync(string filePath, bool ignoredExtraCount = false)
    {
        var cts = new CancellationTokenSource();
        var previous = Interlocked.Exchange(ref _loadCts, cts);
        previous?.Cancel();
        previous?.Dispose();
        var ct = cts.Token;

        try
        {
            IsInspecting = true;
            InspectStatusText = "正在读取图片信息…";

            string fullPath;
            try
            {
                // GetFullPath can throw for a malformed path; the general catch below turns that
                // into the "cannot read image" status.
                fullPath = Path.GetFullPath(filePath);
                var (meta, thumbnail) = await Task.Run(() =>
                {
                    ct.ThrowIfCancellationRequested();
                    var m = _images.Inspect(fullPath);
                    var t = _images.LoadPreview(fullPath, 360);
                    return (m, t);
                }, ct);

                // Checked again after the await, because a newer load may have cancelled this one
                // while inspection ran.
                ct.ThrowIfCancellationRequested();

                // Source fields are written only here, after successful inspection, so a failed
                // load keeps the previous image.
                SourceImagePath = fullPath;
                SourceFileName = Path.GetFileName(fullPath);
                SourceDirectoryHint = Path.GetDirectoryName(fullPath) ?? string.Empty;
                _sourceWidth = meta.Width;
                _sourceHeight = meta.Height;

                IsNonPowerOfTwoSource = !meta.IsPowerOfTwo;
                Is16BitSource = meta.BitsPerChannel > 8;

                // 元信息一行：尺寸 · 格式 · 位深 · 大小
                SourceMetaSummary = $"{meta.Width}×{meta.Height} · {ImageFormatHelper.GetDisplayName(meta.Format)} · {meta.BitsPerChannel} 位 · {ByteSize.Format(meta.FileSizeBytes)}";

                SourceThumbnailBitmap = thumbnail.ToBitmapSource();

                // 路径改变 → 缓存失效
                if (!string.Equals(_cachedBaseImagePath, fullPath, StringComparison.OrdinalIgnoreCase))
                {
                    _cachedBaseImagePath = null;
                    _cachedBaseImage = null;
                    _cachedOriginalPreviewBitmap = null;
                    _cachedMapSet = null;
                }

                // 默认材质名 = 文件名（去扩展名）
                MaterialName = Path.GetFileNameWithoutExtension(fullPath);
                // 已选「项目」并尚未手动指定项目子目录 → 自动建议目录
                if (OutputDestination == SinglePbrOutputDestination.ProjectFolder && !_projectDirectoryManuallyPicked)
                    UpdateSuggestedProjectDirectory();

                RefreshExportPlan();
                // Lets the wizard leave step 1 now that a valid source is set.
                CanAdvanceFromStep1 = true;
                InspectStatusText = ignoredExtraCount
                    ? $"已载入第 1 张「{SourceFileName}」（本工具一次处理一张原图，其余图片未加入）。"
                    : string.Empty;
                FooterHint = $"已选「{SourceFileName}」，点「{Step1NextButtonText}」调参数并旋转打光看效果。";
            }
            catch (OperationCanceledException)
            {
                // A cancelled load clears the status only if no newer load has replaced it.
                if (ReferenceEquals(_loadCts, cts)) InspectStatusText = string.Empty;
            }
            catch (Exception ex)
            {
                // The message is shown only by the current owner; the previous source fields stay
                // unchanged.
                if (ReferenceEquals(_loadCts, cts)) InspectStatusText = $"无法读取图片：{ex.Message}";
            }
            finally
            {
                // Releases ownership and clears IsInspecting in one step, only if this load still
                // owns the field.
                if (ReferenceEquals(Interlocked.CompareExchange(ref _loadCts, null, cts), cts)) IsInspecting = false;
            }
        }
        finally
        {
            cts.Dispose();
        }
    }

    // ==================== 重置参数 ====================

    [RelayCommand]
    private void ResetParameters()
    {
        // Reset means the Balanced preset, which copies SingleImagePbrOptions defaults.
        ApplyMaterialPreset(SinglePbrMaterialPreset.Balanced);
    }

    /// <summary>
    /// 把 UI 上的参数切到指定的「材质预设」，并触发一次实时预览重算。
    /// </summary>
    private void ApplyMaterialPreset(SinglePbrMaterialPreset preset)
    {
        // Suppression stops each of the many setters below from starting its own regeneration;
        // hooks still raise their text properties, and one immediate regeneration runs after the
        // finally block.
        _suppressParamUpdates = true;
        try
        {
            ActivePreset = preset;
            // Used only by the Balanced branch; the fraction defaults are multiplied by 100 to fit
            // the percent sliders.
            var defaults = new SingleImagePbrOptions();
            switch (preset)
            {
                case SinglePbrMaterialPreset.BrickStone:
                    // 砖石 / 水泥 / 路面: 中等保留底光 + 较锐利的高度 + 略粗糙
                    MakeSeamless = true;
                    SeamlessBlendWidthPercent = 20;
                    LightFlattenPercent = 25;
                    HeightBaseWeight = 0.55; HeightMidDetailWeight = 0.45; HeightFineDetailWeight = 0.25;
                    HeightContrast = 1.25; HeightBias = 0; InvertHeight = false;
                    NormalStrength = 3.5; NormalSmoothRadius = 0.5;
                    AoStrength = 1.25; AoRadiusPercent = 3; AoContrast = 1.25;
                    RoughnessBase = 0.72; RoughnessDetailWeight = 0.75; RoughnessContrast = 1.2;
                    InvertRoughness = false;
                    MetallicMode = PbrMetallicMode.NonMetallic; MetallicUniformValue = 0.0; MetallicThreshold = 0.65;
                    break;

                case SinglePbrMaterialPreset.WoodFloor:
                    // 木地板: 偏低法线 + 平光照，木纹保留明暗关系
                    MakeSeamless = true;
                    SeamlessBlendWidthPercent = 22;
                    LightFlattenPercent = 20;
                    HeightBaseWeight = 0.35; HeightMidDetailWeight = 0.4; HeightFineDetailWeight = 0.35;
                    HeightContrast = 1.15; HeightBias = 0; InvertHeight = false;
                    NormalStrength = 2.4; NormalSmoothRadius = 0.4;
                    AoStrength = 0.9; AoRadiusPercent = 2.2; AoContrast = 1.15;
                    RoughnessBase = 0.45; RoughnessDetailWeight = 0.7; RoughnessContrast = 1.2;
                    InvertRoughness = false;
                    MetallicMode = PbrMetallicMode.NonMetallic; MetallicUniformValue = 0.0; MetallicThreshold = 0.65;
                    break;

                case SinglePbrMaterialPreset.FabricDirt:
                    // 织物 / 泥土: 弱法线 + 高粗糙度，AO 柔和
                    MakeSeamless = true;
                    SeamlessBlendWidthPercent = 22;
                    LightFlattenPercent = 15;
                    HeightBaseWeight = 0.30; HeightMidDetailWeight = 0.35; HeightFineDetailWeight = 0.45;
                    HeightContrast = 1.10; HeightBias = 0; InvertHeight = false;
                    NormalStrength = 2.0; NormalSmoothRadius = 0.4;
                    AoStrength = 0.85; AoRadiusPercent = 2.0; AoContrast = 1.10;
                    RoughnessBase = 0.82; RoughnessDetailWeight = 0.55; RoughnessContrast = 1.05;
                    InvertRoughness = false;
                    MetallicMode = PbrMetallicMode.NonMetallic; MetallicUniformValue = 0.0; MetallicThreshold = 0.65;
                    break;

                // The only preset that turns off seamless tiling and switches metallic to the
                // luminance mask, with threshold 0.5.
                case SinglePbrMaterialPreset.MetalRust:
                    MakeSeamless = false;
                    SeamlessBlendWidthPercent = 20;
                    LightFlattenPercent = 15;
                    HeightBaseWeight = 0.40; HeightMidDetailWeight = 0.35; HeightFineDetailWeight = 0.30;
                    HeightContrast = 1.20; HeightBias = 0; InvertHeight = false;
                    NormalStrength = 2.8; NormalSmoothRadius = 0.4;
                    AoStrength = 1.05; AoRadiusPercent = 2.4; AoContrast = 1.20;
                    RoughnessBase = 0.35; RoughnessDetailWeight = 0.85; RoughnessContrast = 1.35;
                    InvertRoughness = false;
                    MetallicMode = PbrMetallicMode.LuminanceMask; MetallicUniformValue = 0.9; MetallicThreshold = 0.5;
                    break;

                default: // Balanced - 恢复工具默认值
                    MakeSeamless = defaults.MakeSeamless;
                    // For example, a default SeamlessBlendWidth of 0.2 sets the slider to 20.
                    SeamlessBlendWidthPercent = defaults.SeamlessBlendWidth * 100d;
                    LightFlattenPercent = defaults.LightFlattenStrength * 100d;
                    HeightBaseWeight = defaults.HeightBaseWeight;
                    HeightMidDetailWeight = defaults.HeightMidDetailWeight;
                    HeightFineDetailWeight = defaults.HeightFineDetailWeight;
                    HeightContrast = defaults.HeightContrast;
                    HeightBias = defaults.HeightBias;
                    InvertHeight = defaults.InvertHeight;
                    NormalStrength = defaults.NormalStrength;
                    NormalSmoothRadius = defaults.NormalSmoothRadius;
                    AoStrength = defaults.AoStrength;
                    AoRadiusPercent = defaults.AoRadius * 100d;
                    AoContrast = defaults.AoContrast;
                    RoughnessBase = defaults.RoughnessBase;
                    RoughnessDetailWeight = defaults.RoughnessDetailWeight;
                    RoughnessContrast = defaults.RoughnessContrast;
                    InvertRoughness = defaults.InvertRoughness;
                    MetallicMode = defaults.MetallicMode;
                    MetallicUniformValue = defaults.MetallicUniformValue;
                    MetallicThreshold = defaults.MetallicThreshold;
                    break;
            }
        }
        finally
        {
            _suppressParamUpdates = false;
        }

        // Raised after the flag is cleared, so chips and texts update together before the single
        // regeneration.
        NotifyAllPresetFlags();
        NotifyFormattedTextChanges();
        TriggerPbrRegeneration(immediate: true);
    }

    private void NotifyAllPresetFlags()
    {
        OnPropertyChanged(nameof(IsPresetBalanced));
        OnPropertyChanged(nameof(IsPresetBrickStone));
        OnPropertyChanged(nameof(IsPresetWoodFloor));
        OnPropertyChanged(nameof(IsPresetFabricDirt));
        OnPropertyChanged(nameof(IsPresetMetalRust));
    }

    private void NotifyFormattedTextChanges()
    {
        OnPropertyChanged(nameof(SeamlessBlendWidthText));
        OnPropertyChanged(nameof(LightFlattenPercentText));
        OnPropertyChanged(nameof(HeightBaseWeightText));
        OnPropertyChanged(nameof(HeightMidWeightText));
        OnPropertyChanged(nameof(HeightFineWeightText));
        OnPropertyChanged(nameof(HeightContrastText));
        OnPropertyChanged(nameof(HeightBiasText));
        OnPropertyChanged(nameof(NormalStrengthText));
        OnPropertyChanged(nameof(NormalSmoothRadiusText));
        OnPropertyChanged(nameof(AoStrengthText));
        OnPropertyChanged(nameof(AoRadiusText));
        OnPropertyChanged(nameof(AoContrastText));
        OnPropertyChanged(nameof(RoughnessBaseText));
        OnPropertyChanged(nameof(RoughnessDetailText));
        OnPropertyChanged(nameof(RoughnessContrastText));
        OnPropertyChanged(nameof(MetallicUniformText));
        OnPropertyChanged(nameof(MetallicThresholdText));
    }

    // ==================== Step 3：选项目 / 自定义目录 ====================

    [RelayCommand]
    private void PickCustomOutputDirectory()
    {
        // Picking a folder also switches the destination to Custom; cancelling the dialog changes
        // nothing.
        var folders = Dialogs.PickFolders("选择导出 PBR 贴图的保存文件夹");
        if (folders.Count == 0) return;
        CustomOutputDirectory = folders[0];
        OutputDestination = SinglePbrOutputDestination.CustomFolder;
    }

    [RelayCommand]
    private void PickProjectSubDirectory()
    {
        var title = SelectedProject != null
            ? $"选择要放进「{SelectedProject.Project.Name}」的哪个文件夹"
            : "选择项目内的目标文件夹";
        var folders = Dialogs.PickFolders(title);
        if (folders.Count == 0) return;
        // Marks the folder as hand-picked so that later material-name or subfolder changes stop
        // overwriting it.
        _projectDirectoryManuallyPicked = true;
        ProjectOutputDirectory = folders[0];
        OutputDestination = SinglePbrOutputDestination.ProjectFolder;
    }

    [RelayCommand]
    private Task RefreshProjectsAsync() => LoadAvailableProjectsAsync();

    /// <summary>
    /// Rebuilt for every plan refresh and for the export. A blank material name becomes "Material"
    /// and other names are trimmed; StandardMapsNormalConvention carries the current normal
    /// convention.
    /// </summary>
    public PbrPipelineExportOptions BuildExportOptions() => new()
    {
        Pipeline = OutputPipeline,
        OutputDirectory = ResolveOutputDirectory(),
        MaterialName = string.IsNullOrWhiteSpace(MaterialName) ? "Material" : MaterialName.Trim(),
        TargetFormat = SelectedOutputFormat.Format,
        StandardMapsNormalConvention = NormalConvention,
        IncludeBaseColor = IncludeBaseColor,
        IncludeNormal = IncludeNormal,
        IncludePbrMaps = IncludePbrMaps,
        IncludeHeight = IncludeHeight,
        Height16Bit = Height16Bit,
        TgaUseRle = TgaUseRle,
        UnityStandardMirrorRgbMetallic = UnityStandardMirrorRgbMetallic,
        OverwriteExistingWithBackup = OverwriteExistingWithBackup
    };

    /// <summary>根据导出位置算出最终目录：项目目录原样使用；自定义 / 原图目录可再套一层材质子文件夹。</summary>
    private string ResolveOutputDirectory()
    {
        // Priority: a project folder as is, then a custom root with an optional material folder,
        // then the source image's folder with an optional "<name>_PBR" folder, falling back to the
        // current directory when no source is loaded.
        var folderName = SanitizeFolderSegment(MaterialName);

        // The project path is not extended here because UpdateSuggestedProjectDirectory already
        // appended the material folder, or the user chose the exact folder.
        if (OutputDestination == SinglePbrOutputDestination.ProjectFolder && !string.IsNullOrWhiteSpace(ProjectOutputDirectory))
            return ProjectOutputDirectory;

        if (OutputDestination == SinglePbrOutputDestination.CustomFolder && !string.IsNullOrWhiteSpace(CustomOutputDirectory))
        {
            var customRoot = Path.GetFullPath(CustomOutputDirectory);
            return CreateMaterialSubfolder ? Path.Combine(customRoot, folderName) : customRoot;
        }

        var sourceRoot = string.IsNullOrWhiteSpace(SourceImagePath)
            ? Environment.CurrentDirectory
            : Path.GetDirectoryName(SourceImagePath) ?? Environment.CurrentDirectory;
        // For example, a source in folder D with material name "brick" and the subfolder option on
        // gives D/brick_PBR.
        return CreateMaterialSubfolder ? Path.Combine(sourceRoot, folderName + "_PBR") : sourceRoot;
    }

    private void UpdateSuggestedProjectDirectory()
    {
        // With no selected project the suggestion is cleared, which leaves the project destination
        // unresolvable until a project is chosen.
        if (SelectedProject == null)
        {
            ProjectOutputDirectory = string.Empty;
            return;
        }

        var project = SelectedProject.Project;
        var folderName = SanitizeFolderSegment(MaterialName);
        // Only the engine code "unreal" gets Content/Textures; every other engine value gets
        // Assets/Textures.
        var texturesRoot = project.Engine == "unreal"
            ? Path.Combine(project.Path, "Content", "Textures")
            : Path.Combine(project.Path, "Assets", "Textures");
        ProjectOutputDirectory = CreateMaterialSubfolder ? Path.Combine(texturesRoot, folderName) : texturesRoot;
    }

    private static PbrTargetPipeline ResolvePipelineForProject(GameProject project)
    {
        // Unreal projects get the ORM pipeline; Unity projects get the HDRP mask map only when
        // their normalized render pipeline code is "hdrp", otherwise Standard metallic.
        if (project.Engine == "unreal") return PbrTargetPipeline.UnrealOrm;
        return RenderPipelineCodes.Normalize(project.RenderPipeline) == "hdrp"
            ? PbrTargetPipeline.UnityHdrpMaskMap
            : PbrTargetPipeline.UnityStandardMetallic;
    }

    private async Task LoadAvailableProjectsAsync()
    {
        try
        {
            // Project loading runs off the UI thread.
            var list = await Task.Run(() => _projects.GetAllAsync());
            // Projects whose folder no longer exists are left out, so every choice points to an
            // existing directory at load time.
            var seeded = ProjectPickerModel.Sort(list).Where(p => Directory.Exists(p.Path)).ToList();

            AvailableProjects.Clear();
            foreach (var p in seeded) AvailableProjects.Add(new SinglePbrProjectChoice(p));
            HasAvailableProjects = AvailableProjects.Count > 0;
            // Set only after the list is rebuilt; an exception before this point leaves it false
            // so the load is retried.
            _projectsLoaded = true;

            // 如果之前选过项目且它还在，则保留选中；未选过且导出到项目时默认选第一个
            if (SelectedProject != null)
            {
                // The previous selection is matched by Id against the rebuilt list and replaced
                // with the fresh instance when found.
                var found = AvailableProjects.FirstOrDefault(p => p.Id == SelectedProject.Id);
                if (found != null) SelectedProject = found;
            }
            else if (OutputDestination == SinglePbrOutputDestination.ProjectFolder && AvailableProjects.Count > 0)
            {
                // With the project destination already chosen and nothing selected, the first
                // sorted project is preselected, which runs OnSelectedProjectChanged.
                SelectedProject = AvailableProjects[0];
            }
        }
        catch
        {
            // 加载失败时标记为没有可用项目
            HasAvailableProjects = false;
        }
    }

    /// <summary>
    /// Guards OnNavigatedToAsync and step 2 entry so projects are loaded once after a success.
    /// </summary>
    private bool _projectsLoaded;

    /// <summary>
    /// Recomputes the export plan from the current options and publishes its folder, files,
    /// checklist, overwrite warning, summary and the step 2 → 3 gate.
    /// </summary>
    private void RefreshExportPlan()
    {
        var options = BuildExportOptions();
        var plan = SingleImagePbrProcessor.BuildExportPlan(options);
        // Cached so that CanStartExecutionAsync can reuse the plan for its overwrite check.
        _currentExportPlan = plan;

        ResolvedOutputDirectoryText = plan.OutputDirectory;

        PlannedOutputFiles.Clear();
        foreach (var item in plan.Items) PlannedOutputFiles.Add(item);

        EngineImportChecklist.Clear();
        foreach (var line in plan.EngineImportChecklist) EngineImportChecklist.Add(line);

        // Any file name already present in the plan's overwrite list turns on the warning with its
        // count.
        HasFilesToOverwrite = plan.FilesToOverwrite.Count > 0;
        OverwriteWarningText = HasFilesToOverwrite
            ? $"将覆盖目标目录里已有的 {plan.FilesToOverwrite.Count} 个同名文件（写前会自动备份，可在结果页一键还原）。"
            : string.Empty;

        var hasAnyOutput = plan.Items.Count > 0;
        // Source-folder mode counts as resolvable once an image is loaded, because
        // ResolveOutputDirectory then uses its folder.
        var hasDestination = OutputDestination switch
        {
            SinglePbrOutputDestination.ProjectFolder => !string.IsNullOrWhiteSpace(ProjectOutputDirectory),
            SinglePbrOutputDestination.CustomFolder => !string.IsNullOrWhiteSpace(CustomOutputDirectory),
            _ => HasSourceImage
        };

        // 步骤 2 → 3 按钮门禁：有原图 + 至少一份导出 + 目的地可解析
        CanAdvanceFromStep2 = HasSourceImage && hasAnyOutput && hasDestination;

        var pipelineInfo = SingleImagePbrProcessor.GetPipelinePresetInfo(options.Pipeline);
        // For example, three planned maps give "… 生成 3 张贴图：" followed by the three file names
        // joined with "、".
        ExportPlanSummaryText = hasAnyOutput
            ? $"将按「{pipelineInfo.ShortTitle}」生成 {plan.Items.Count} 张贴图：" +
              string.Join("、", plan.Items.Select(i => Path.GetFileName(i.FilePath)))
            : "请至少勾选一项要导出的贴图。";
    }

    /// <summary>
    /// Makes one safe folder name: invalid file-name characters become '_', and surrounding dots
    /// and spaces are trimmed, so "Rock:01." gives "Rock_01", while "..." or a blank name gives
    /// "Material".
    /// </summary>
    private static string SanitizeFolderSegment(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "Material";
        var invalid = Path.GetInvalidFileNameChars();
        var cleaned = new string(raw.Trim().Select(c => Array.IndexOf(invalid, c) >= 0 ? '_' : c).ToArray()).Trim('.', ' ');
        return string.IsNullOrWhiteSpace(cleaned) ? "Material" : cleaned;
    }

    // ==================== 构建处理参数对象 ====================

    public SingleImagePbrOptions BuildGeneratorOptions() => new()
    {
        MakeSeamless = MakeSeamless,
        SeamlessBlendWidth = (float)(SeamlessBlendWidthPercent / 100.0),
        LightFlattenStrength = (float)(LightFlattenPercent / 100.0),
        HeightBaseWeight = (float)HeightBaseWeight,
        HeightMidDetailWeight = (float)HeightMidDetailWeight,
        HeightFineDetailWeight = (float)HeightFineDetailWeight,
        HeightContrast = (float)HeightContrast,
        HeightBias = (float)HeightBias,
        InvertHeight = InvertHeight,
        NormalConvention = NormalConvention,
        NormalKernel = UseScharrKernel ? PbrNormalKernel.Scharr : PbrNormalKernel.Sobel,
        NormalStrength = (float)NormalStrength,
        NormalSmoothRadius = (float)NormalSmoothRadius,
        AoStrength = (float)AoStrength,
        AoRadius = (float)(AoRadiusPercent / 100.0),
        AoContrast = (float)AoContrast,
        RoughnessBase = (float)RoughnessBase,
        RoughnessDetailWeight = (float)RoughnessDetailWeight,
        RoughnessContrast = (float)RoughnessContrast,
        InvertRoughness = InvertRoughness,
        MetallicMode = MetallicMode,
        MetallicUniformValue = (float)MetallicUniformValue,
        MetallicThreshold = (float)MetallicThreshold
    };

    /// <summary>
    /// Snapshot of the light controls for the lit preview; it carries no map parameters.
    /// </summary>
    public PbrLitPreviewSettings BuildLitPreviewSettings() => new()
    {
        LightAzimuthDegrees = (float)LightAzimuthDegrees,
        LightElevationDegrees = (float)LightElevationDegrees,
        LightIntensity = (float)LightIntensity,
        HeightParallaxShadow = HeightParallaxShadow
    };

    // ==================== 实时预览触发 ====================

    private bool _suppressParamUpdates;

    /// <summary>
    /// 任一参数变化 → 防抖 65ms 重跑（避免拖动滑块每次 mouse-move 都触发一次重算）。
    /// 立即=true：开关、选项切换之类无需防抖的变化时调用。
    /// </summary>
    private void TriggerPbrRegeneration(bool immediate = false)
    {
        // Nothing runs while a preset is being applied, outside step 2, or without a source path.
        if (_suppressParamUpdates || !IsStep2 || string.IsNullOrWhiteSpace(SourceImagePath)) return;

        var cts = new CancellationTokenSource();
        // Cancels both the previous regeneration and any view-only render and clears
        // _renderViewCts, so a pending view render finds itself superseded and leaves the field
        // alone.
        var previous = Interlocked.Exchange(ref _generateCts, cts);
        previous?.Cancel();
        previous?.Dispose();
        var prevRender = Interlocked.Exchange(ref _renderViewCts, null);
        prevRender?.Cancel();
        prevRender?.Dispose();

        // All inputs are captured here so the background work uses one consistent set of values
        // even if sliders keep moving.
        var path = SourceImagePath!;
        var opts = BuildGeneratorOptions();
        var viewKind = SelectedPreviewKind;
        var light = BuildLitPreviewSettings();
        var convention = NormalConvention;
        // Started without awaiting; RegeneratePreviewAsync catches its own failures and shows them
        // in the caption.
        _ = RegeneratePreviewAsync(path, opts, viewKind, light, convention, immediate, cts);
    }

    private async Task RegeneratePreviewAsync(
        string sourcePath,
        SingleImagePbrOptions options,
        PbrPreviewMapKind viewKind,
        PbrLitPreviewSettings lightSettings,
        PbrNormalConvention convention,
        bool immediate,
        CancellationTokenSource cts)
    {
        // This run disposes the source it was given when it finishes; an earlier dispose from the
        // swap in TriggerPbrRegeneration does no harm.
        using var _ = cts;
        var token = cts.Token;
        IsRenderingPreview = true;
        try
        {
            if (!immediate)
            {
                // Debounce: each new trigger cancels this token, so Task.Delay throws and the run
                // ends quietly. When a slider moves every 10 ms, only the run started after the
                // last move survives its 65 ms wait.
                await Task.Delay(65, token);
            }

            var baseBuf = _cachedBaseImage;
            var previewSrc = _cachedOriginalPreviewBitmap;
            // The buffer is reloaded only when none is cached or the cached one belongs to another
            // path.
            if (baseBuf == null || !string.Equals(_cachedBaseImagePath, sourcePath, StringComparison.OrdinalIgnoreCase))
            {
                // The preview buffer is capped at PreviewMaxEdge (512) pixels per edge, which
                // keeps regeneration fast; export works from the source path instead.
                var loaded = await Task.Run(() => _images.LoadPreview(sourcePath, PreviewMaxEdge), token);
                baseBuf = loaded;
                token.ThrowIfCancellationRequested();
                previewSrc = baseBuf.ToBitmapSource();
                // The cache is written only after the cancellation check, so a cancelled load
                // never replaces a valid cache.
                _cachedBaseImagePath = sourcePath;
                _cachedBaseImage = baseBuf;
                _cachedOriginalPreviewBitmap = previewSrc;
                PreviewOriginalBitmap = previewSrc;
            }
            else if (!ReferenceEquals(PreviewOriginalBitmap, previewSrc))
            {
                PreviewOriginalBitmap = previewSrc;
            }

            // Full map generation runs on the thread pool with the token, so a newer trigger can
            // stop it part way through.
            var mapSet = await Task.Run(() => SingleImagePbrProcessor.Generate(baseBuf, options, token), token);
            token.ThrowIfCancellationRequested();
            // Stored before the view render so that later view switches and light changes can
            // reuse it.
            _cachedMapSet = mapSet;

            var viewBuf = await Task.Run(() => RenderViewBuffer(mapSet, viewKind, convention, lightSettings, token), token);
            token.ThrowIfCancellationRequested();

            PreviewProcessedBitmap = viewBuf.ToBitmapSource();
            // Called with the preview size so the caption can tell when export will use the larger
            // original.
            UpdatePreviewHeaderAndHint(mapSet.Width, mapSet.Height);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { PreviewCaption = $"预览生成失败：{ex.Message}"; }
        finally
        {
            // Only the owning run clears the busy flag; a superseded run leaves it set for the
            // newer one.
            if (ReferenceEquals(Interlocked.CompareExchange(ref _generateCts, null, cts), cts)) IsRenderingPreview = false;
        }
    }

    /// <summary>仅 re-render 当前的预览视图（不重新生成 PBR 贴图集），用于「切换 View Kind」「调整光源」。</summary>
    private void TriggerViewOnlyRender(bool immediate = false)
    {
        // View-only rendering needs step 2 and a cached map set; before the first regeneration
        // finishes, this returns without rendering.
        if (!IsStep2) return;
        var mapSet = _cachedMapSet;
        if (mapSet == null) return;

        var cts = new CancellationTokenSource();
        var prev = Interlocked.Exchange(ref _renderViewCts, cts);
        prev?.Cancel();
        prev?.Dispose();

        var viewKind = SelectedPreviewKind;
        var convention = NormalConvention;
        var light = BuildLitPreviewSettings();
        // Started without awaiting; the chosen view, normal convention and light settings are
        // captured first.
        _ = RenderViewOnlyAsync(mapSet, viewKind, convention, light, immediate, cts);
    }

    private async Task RenderViewOnlyAsync(
        SingleImagePbrMapSet mapSet,
        PbrPreviewMapKind viewKind,
        PbrNormalConvention convention,
        PbrLitPreviewSettings lightSettings,
        bool immediate,
        CancellationTokenSource cts)
    {
        using var _ = cts;
        var token = cts.Token;
        try
        {
            if (!immediate)
            {
                // A 16 ms delay coalesces rapid light-dial moves; a newer render cancels this one
                // during the wait.
                await Task.Delay(16, token);
            }

            var viewBuf = await Task.Run(() => RenderViewBuffer(mapSet, viewKind, convention, lightSettings, token), token);
            token.ThrowIfCancellationRequested();

            PreviewProcessedBitmap = viewBuf.ToBitmapSource();
            UpdatePreviewHeaderAndHint(mapSet.Width, mapSet.Height);
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Clears the field only if it still points at this run's source; a newer render or a
            // regeneration may have replaced it or set it to null.
            if (ReferenceEquals(_renderViewCts, cts)) _renderViewCts = null;
        }
    }

    private static ImageBuffer RenderViewBuffer(
        SingleImagePbrMapSet mapSet,
        PbrPreviewMapKind viewKind,
        PbrNormalConvention convention,
        PbrLitPreviewSettings lightSettings,
        CancellationToken ct)
    {
        // Only the lit view runs the lighting pass; every other view converts one map from the
        // set, using the normal convention for the normal view.
        if (viewKind == PbrPreviewMapKind.LitSurface)
            return mapSet.RenderLitPreview(lightSettings, ct);
        return mapSet.ToMapBuffer(viewKind, convention, false);
    }

    /// <summary>根据当前视图 + 主要参数更新「预览标题」与「当前贴图解释」，预览分辨率写进标题里方便对照。</summary>
    private void UpdatePreviewHeaderAndHint(int? previewW = null, int? previewH = null)
    {
        // The explanation depends on MakeSeamless, NormalConvention and MetallicMode as well as
        // the view; it is refreshed whenever a render finishes or the view or convention changes.
        var heightStr = SelectedPreviewKind switch
        {
            PbrPreviewMapKind.LitSurface => "按左侧所有贴图实时合成的平面光照效果：拖动圆盘或点快捷方向可旋转光照角度，点右上角「对比原图」比对立体感。",
            PbrPreviewMapKind.BaseColor => MakeSeamless ? "处理后的基础色（已应用去明暗不均与四方连续无缝化）。" : "基础色原图（未开启四方连续；如照片有斜坡阴影可拉高「拉平明暗不均」）。",
            PbrPreviewMapKind.Height => "高度 / 置换图：越白越凸起、越黑越凹陷，支持保存为 16 位高精度图。",
            PbrPreviewMapKind.Normal => NormalConvention == PbrNormalConvention.OpenGL
                ? "法线贴图（Unity / OpenGL 朝向）：凹凸方向已匹配 Unity，导入后将贴图类型设为 Normal map 即可。"
                : "法线贴图（虚幻 UE / DirectX 朝向）：凹凸方向已匹配 UE，直接连到材质 Normal 接口即可。",
            PbrPreviewMapKind.AmbientOcclusion => "环境光遮蔽（AO）：凹槽与缝隙里的柔和阴影（越黑阴影越深），平坦表面为纯白。",
            PbrPreviewMapKind.Roughness => "粗糙度（UE / Blender 用）：越黑越像镜子反光，越白越磨砂哑光。",
            PbrPreviewMapKind.Smoothness => "光滑度（Unity 用，等于 1 减粗糙度）：越白越光滑反光，越黑越磨砂。",
            PbrPreviewMapKind.Metallic => MetallicMode == PbrMetallicMode.NonMetallic
                ? "金属度：当前为「非金属」（全黑），适合石头、木头、布料等常规材质。"
                : "金属度：越白越像纯金属，越黑越像非金属。",
            _ => string.Empty
        };
        PreviewMapExplanation = heightStr;

        var viewName = SelectedPreviewKind switch
        {
            PbrPreviewMapKind.LitSurface => "带光平面预览",
            PbrPreviewMapKind.BaseColor => "基础色",
            PbrPreviewMapKind.Height => "高度图",
            PbrPreviewMapKind.Normal => NormalConvention == PbrNormalConvention.OpenGL ? "法线图 (OpenGL)" : "法线图 (DirectX)",
            PbrPreviewMapKind.AmbientOcclusion => "AO 阴影",
            PbrPreviewMapKind.Roughness => "粗糙度",
            PbrPreviewMapKind.Smoothness => "光滑度",
            PbrPreviewMapKind.Metallic => "金属度",
            _ => "预览"
        };

        // Sizes appear only when a render reported them. A 2048×2048 source previewed at 512×512
        // mentions both sizes, while a source no larger than the preview shows just its
        // resolution.
        if (previewW is > 0 && previewH is > 0)
        {
            var sizeStr = (_sourceWidth > previewW.Value || _sourceHeight > previewH.Value)
                ? $"预览分辨率 {previewW}×{previewH}（导出将用原图 {_sourceWidth}×{_sourceHeight}）"
                : $"分辨率 {previewW}×{previewH}";
            PreviewCaption = $"{viewName} · {sizeStr}";
        }
        else
        {
            PreviewCaption = viewName;
        }
    }

    /// <summary>方位角 → 八方向词（用于右侧小圆盘上方的标注：方位角 90° = 上、0° = 右……）。</summary>
    private static string DescribeAzimuth(double deg)
    {
        // Wraps any angle into 0–360: -90 gives 270, which is bottom, and 400 gives 40, which is
        // top-right.
        var normalized = ((deg % 360) + 360) % 360;
        // Eight 45° sectors centred on multiples of 45°, with the right-hand sector wrapping
        // across 0°.
        return normalized switch
        {
            >= 337.5 or < 22.5 => "正右",
            < 67.5 => "右上",
            < 112.5 => "正上",
            < 157.5 => "左上",
            < 202.5 => "正左",
            < 247.5 => "左下",
            < 292.5 => "正下",
            _ => "右下"
        };
    }

    // ==================== 属性变化回调 ====================

    partial void OnMakeSeamlessChanged(bool value) => TriggerPbrRegeneration(immediate: true);

    /// <summary>
    /// Each slider hook raises its formatted text first, so the label keeps up while the debounced
    /// regeneration waits.
    /// </summary>
    partial void OnSeamlessBlendWidthPercentChanged(double value)
    {
        OnPropertyChanged(nameof(SeamlessBlendWidthText));
        TriggerPbrRegeneration();
    }

    partial void OnLightFlattenPercentChanged(double value)
    {
        OnPropertyChanged(nameof(LightFlattenPercentText));
        TriggerPbrRegeneration();
    }

    partial void OnHeightBaseWeightChanged(double value)
    {
        OnPropertyChanged(nameof(HeightBaseWeightText));
        TriggerPbrRegeneration();
    }

    partial void OnHeightMidDetailWeightChanged(double value)
    {
        OnPropertyChanged(nameof(HeightMidWeightText));
        TriggerPbrRegeneration();
    }

    partial void OnHeightFineDetailWeightChanged(double value)
    {
        OnPropertyChanged(nameof(HeightFineWeightText));
        TriggerPbrRegeneration();
    }

    partial void OnHeightContrastChanged(double value)
    {
        OnPropertyChanged(nameof(HeightContrastText));
        TriggerPbrRegeneration();
    }

    partial void OnHeightBiasChanged(double value)
    {
        OnPropertyChanged(nameof(HeightBiasText));
        TriggerPbrRegeneration();
    }

    partial void OnInvertHeightChanged(bool value) => TriggerPbrRegeneration(immediate: true);

    /// <summary>
    /// Does not regenerate the map set; it refreshes the header text and re-renders only when the
    /// normal view is showing, passing the new convention to ToMapBuffer.
    /// </summary>
    partial void OnNormalConventionChanged(PbrNormalConvention value)
    {
        UpdatePreviewHeaderAndHint();
        if (SelectedPreviewKind == PbrPreviewMapKind.Normal) TriggerViewOnlyRender(immediate: true);
    }

    partial void OnUseScharrKernelChanged(bool value) => TriggerPbrRegeneration(immediate: true);

    partial void OnNormalStrengthChanged(double value)
    {
        OnPropertyChanged(nameof(NormalStrengthText));
        TriggerPbrRegeneration();
    }

    partial void OnNormalSmoothRadiusChanged(double value)
    {
        OnPropertyChanged(nameof(NormalSmoothRadiusText));
        TriggerPbrRegeneration();
    }

    partial void OnAoStrengthChanged(double value)
    {
        OnPropertyChanged(nameof(AoStrengthText));
        TriggerPbrRegeneration();
    }

    partial void OnAoRadiusPercentChanged(double value)
    {
        OnPropertyChanged(nameof(AoRadiusText));
        TriggerPbrRegeneration();
    }

    partial void OnAoContrastChanged(double value)
    {
        OnPropertyChanged(nameof(AoContrastText));
        TriggerPbrRegeneration();
    }

    partial void OnRoughnessBaseChanged(double value)
    {
        OnPropertyChanged(nameof(RoughnessBaseText));
        TriggerPbrRegeneration();
    }

    partial void OnRoughnessDetailWeightChanged(double value)
    {
        OnPropertyChanged(nameof(RoughnessDetailText));
        TriggerPbrRegeneration();
    }

    partial void OnRoughnessContrastChanged(double value)
    {
        OnPropertyChanged(nameof(RoughnessContrastText));
        TriggerPbrRegeneration();
    }

    partial void OnInvertRoughnessChanged(bool value) => TriggerPbrRegeneration(immediate: true);

    /// <summary>
    /// Mode changes regenerate immediately; they also flip the three metallic chips through the
    /// field attribute.
    /// </summary>
    partial void OnMetallicModeChanged(PbrMetallicMode value) => TriggerPbrRegeneration(immediate: true);

    partial void OnMetallicUniformValueChanged(double value)
    {
        OnPropertyChanged(nameof(MetallicUniformText));
        TriggerPbrRegeneration();
    }

    partial void OnMetallicThresholdChanged(double value)
    {
        OnPropertyChanged(nameof(MetallicThresholdText));
        TriggerPbrRegeneration();
    }

    /// <summary>
    /// Header first, then a view-only render from the cached set, so switching maps does not
    /// regenerate anything.
    /// </summary>
    partial void OnSelectedPreviewKindChanged(PbrPreviewMapKind value)
    {
        UpdatePreviewHeaderAndHint();
        TriggerViewOnlyRender(immediate: true);
    }

    /// <summary>
    /// Light changes matter only in the lit view; other views show raw maps and are not
    /// re-rendered.
    /// </summary>
    partial void OnLightAzimuthDegreesChanged(double value)
    {
        OnPropertyChanged(nameof(LightAzimuthText));
        if (SelectedPreviewKind == PbrPreviewMapKind.LitSurface) TriggerViewOnlyRender();
    }

    partial void OnLightElevationDegreesChanged(double value)
    {
        OnPropertyChanged(nameof(LightElevationText));
        if (SelectedPreviewKind == PbrPreviewMapKind.LitSurface) TriggerViewOnlyRender();
    }

    partial void OnLightIntensityChanged(double value)
    {
        OnPropertyChanged(nameof(LightIntensityText));
        if (SelectedPreviewKind == PbrPreviewMapKind.LitSurface) TriggerViewOnlyRender();
    }

    /// <summary>
    /// An immediate re-render, because a toggle has no drag to debounce.
    /// </summary>
    partial void OnHeightParallaxShadowChanged(bool value)
    {
        if (SelectedPreviewKind == PbrPreviewMapKind.LitSurface) TriggerViewOnlyRender(immediate: true);
    }

    partial void OnOutputPipelineChanged(PbrTargetPipeline value)
    {
        // Unity 管线用 OpenGL 法线，Unreal 管线用 DirectX 法线
        if (value is PbrTargetPipeline.UnityStandardMetallic or PbrTargetPipeline.UnityHdrpMaskMap)
            NormalConvention = PbrNormalConvention.OpenGL;
        else if (value == PbrTargetPipeline.UnrealOrm)
            NormalConvention = PbrNormalConvention.DirectX;
        RefreshExportPlan();
    }

    partial void OnOutputDestinationChanged(SinglePbrOutputDestination value)
    {
        // Switching to the project destination with nothing selected picks the first project,
        // whose hook sets the pipeline and suggested folder before this refresh.
        if (value == SinglePbrOutputDestination.ProjectFolder && SelectedProject == null && AvailableProjects.Count > 0)
            SelectedProject = AvailableProjects[0];
        RefreshExportPlan();
    }

    partial void OnSelectedProjectChanged(SinglePbrProjectChoice? value)
    {
        // A new project discards any hand-picked folder and re-suggests one; its pipeline choice
        // may in turn flip the normal convention.
        _projectDirectoryManuallyPicked = false;
        if (value != null)
        {
            OutputPipeline = ResolvePipelineForProject(value.Project);
            UpdateSuggestedProjectDirectory();
        }
        RefreshExportPlan();
    }

    partial void OnCustomOutputDirectoryChanged(string value) => RefreshExportPlan();

    partial void OnProjectOutputDirectoryChanged(string value) => RefreshExportPlan();

    /// <summary>
    /// The suggested project folder follows the subfolder toggle only while the user has not picked
    /// a folder by hand.
    /// </summary>
    partial void OnCreateMaterialSubfolderChanged(bool value)
    {
        if (OutputDestination == SinglePbrOutputDestination.ProjectFolder && !_projectDirectoryManuallyPicked)
            UpdateSuggestedProjectDirectory();
        RefreshExportPlan();
    }

    /// <summary>
    /// Typing a material name re-suggests Textures/&lt;sanitized name&gt; for the project
    /// destination unless a folder was picked by hand.
    /// </summary>
    partial void OnMaterialNameChanged(string value)
    {
        if (OutputDestination == SinglePbrOutputDestination.ProjectFolder && !_projectDirectoryManuallyPicked)
            UpdateSuggestedProjectDirectory();
        RefreshExportPlan();
    }

    /// <summary>
    /// Format changes only refresh the plan; file extensions and the 16-bit and RLE options come
    /// from the new format.
    /// </summary>
    partial void OnSelectedOutputFormatChanged(SinglePbrFormatChoice value) => RefreshExportPlan();

    partial void OnIncludeBaseColorChanged(bool value) => RefreshExportPlan();

    partial void OnIncludeNormalChanged(bool value) => RefreshExportPlan();

    partial void OnIncludePbrMapsChanged(bool value) => RefreshExportPlan();

    partial void OnIncludeHeightChanged(bool value) => RefreshExportPlan();

    partial void OnHeight16BitChanged(bool value) => RefreshExportPlan();

    /// <summary>
    /// Refreshes the plan for consistency, although CanStartExecutionAsync decides at start time
    /// whether to confirm the backup.
    /// </summary>
    partial void OnOverwriteExistingWithBackupChanged(bool value) => RefreshExportPlan();
}
