/*
 * Drives a three-step wizard page that, depending on WorkMode, packs up to four grayscale sources
 * into one RGBA texture, converts packed PBR textures between engine layouts, or splits packed
 * textures into single-channel images. Step 1 fills either the four PackSlots or the Files list
 * through pickers, drops and file-name channel matching. Step 2 rebuilds a plan summary with
 * RefreshPlanOnly and renders a debounced, cancellable preview. Execution turns the current
 * properties into an options object for PbrChannelProcessor. Scans and previews each keep one
 * current CancellationTokenSource, swapped atomically, so a newer request cancels the older one
 * and only the current owner clears the busy flags.
 */
using System.Collections.ObjectModel;
using BraroLio.App.Services;
using BraroLio.App.ViewModels.Toolbox;
using BraroLio.Core.Cleanup;
using BraroLio.Core.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui.Abstractions.Controls;

namespace BraroLio.App.ViewModels.Pages;

public sealed partial class PbrChannelViewModel : ToolStepViewModelBase, INavigationAware
{
    /// <summary>
    /// Shared image service, used for metadata inspection, preview loading and the final pack,
    /// convert or split runs.
    /// </summary>
    private readonly ImageService _images;
    /// <summary>
    /// Settings store; only the guide-dismissed flag is read and written here.
    /// </summary>
    private readonly AppSettingsService _settings;
    private readonly DiscoverNavigator _discoverNavigator;

    /// <summary>
    /// Token source of the scan or inspection that currently owns IsInspecting and
    /// InspectStatusText. A new scan swaps itself in with Interlocked.Exchange and cancels the
    /// previous owner, and each scan clears the field only if it still holds its own instance.
    /// </summary>
    private CancellationTokenSource? _inspectCts;
    /// <summary>
    /// Token source of the preview render that currently owns IsRenderingPreview; the same
    /// swap-and-cancel rule as _inspectCts applies.
    /// </summary>
    private CancellationTokenSource? _previewCts;

    /// <summary>
    /// One-entry cache of the downscaled preview buffer, keyed case-insensitively by this path. It
    /// is shared by all three modes and feeds the "original" side of the pack preview as well.
    /// </summary>
    private string? _cachedConvertSourcePath;
    private ImageBuffer? _cachedConvertBase;
    /// <summary>
    /// Last composed pack preview, reused while _cachedPackSignature still equals the signature of
    /// the options being rendered.
    /// </summary>
    private ImageBuffer? _cachedPackComposed;
    /// <summary>
    /// Key for _cachedPackComposed, built by BuildPackSignature. Setting it to null forces the next
    /// pack preview to recompose, even when the options string would match (for example after
    /// re-picking the same path).
    /// </summary>
    private string? _cachedPackSignature;

    /// <summary>
    /// Set once the user edits the output name; from then on automatic name suggestions are skipped
    /// unless a caller forces them.
    /// </summary>
    private bool _packFileNameCustomized;
    /// <summary>
    /// Raised while SuggestPackFileNameIfNeeded writes PackOutputFileName, so that a programmatic
    /// write is not mistaken for a user edit.
    /// </summary>
    private bool _suppressPresetSideEffects;
    /// <summary>
    /// Case-insensitive mirror of every FilePath in Files. Batch adds use it to skip paths that are
    /// already listed, so it must be updated together with Files in every add, remove and clear.
    /// </summary>
    private readonly HashSet<string> _batchPathSet = new(StringComparer.OrdinalIgnoreCase);

    protected override string UsageFeatureId => "tool.pbr_channel";

    /// <summary>
    /// Exactly four slots, created in the constructor; indices 0 to 3 are sent as the Red, Green,
    /// Blue and Alpha configs in BuildPackOptions.
    /// </summary>
    public ObservableCollection<PbrPackSlotViewModel> PackSlots { get; } = new();
    public ObservableCollection<TextureSourceItemViewModel> Files { get; } = new();
    /// <summary>
    /// Rebuilt by ApplySplitPreset: the preset's default channels start checked and its optional
    /// extras unchecked.
    /// </summary>
    public ObservableCollection<PbrSplitChannelItemViewModel> SplitChannels { get; } = new();
    /// <summary>
    /// Read-only mapping description of the selected convert preset, refilled by
    /// ApplyConvertPreset.
    /// </summary>
    public ObservableCollection<string> ConvertMappingLines { get; } = new();

    /// <summary>
    /// The initial value is replaced in the constructor by the inverse of the persisted dismissed
    /// flag.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsGuideCollapsed))]
    private bool _isGuideExpanded = true;
    [ObservableProperty]
    private string _inspectStatusText = string.Empty;

    [ObservableProperty]
    private string _step1SummaryText = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStep1Badge))]
    private string _step1BadgeText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPackAutoMatchFeedback))]
    private string _packAutoMatchFeedback = string.Empty;

    // Pack-mode options
    [ObservableProperty]
    private string _packPresetDescription = string.Empty;
    [ObservableProperty]
    private bool _packIncludeAlpha = true;
    [ObservableProperty]
    private string _packCustomOutputDirectory = string.Empty;
    /// <summary>
    /// Placeholder only; the constructor immediately overwrites it with a suggestion derived from
    /// the selected pack preset.
    /// </summary>
    [ObservableProperty]
    private string _packOutputFileName = "PBR_ORM";

    // Convert-mode options
    [ObservableProperty]
    private string _convertPresetDescription = string.Empty;
    [ObservableProperty]
    private string _customOutputDirectory = string.Empty;
    [ObservableProperty]
    private string _fileNameSuffix = "_MaskMap";
    [ObservableProperty]
    private bool _preserveFolderStructure = true;

    // Split-mode options
    [ObservableProperty]
    private string _splitPresetDescription = string.Empty;

    // Shared
    [ObservableProperty]
    private bool _tgaUseRle = true;
    [ObservableProperty]
    private bool _preserve16Bit = true;

    [ObservableProperty]
    private string _planHeadline = "UE ORM（AO / 粗糙度 / 金属度）";
    [ObservableProperty]
    private string _planDetailText = string.Empty;
    [ObservableProperty]
    private string _formatWarningText = string.Empty;
    [ObservableProperty]
    private string _sourceAlphaWarningText = string.Empty;
    [ObservableProperty]
    private string _downgrade16BitNoteText = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasEngineUsageTip))]
    private string _engineUsageTip = string.Empty;

    [ObservableProperty]
    private string _previewCaption = string.Empty;

    /// <summary>
    /// Option lists are created first, then the selected-option backing fields are assigned
    /// directly, which bypasses the generated setters and their change hooks. Only after everything
    /// exists do the Apply*Preset calls and RefreshPlanOnly run, because those hooks read every
    /// selected option.
    /// </summary>
    public PbrChannelViewModel(IDialogService dialogs, ImageService images, AppSettingsService settings, DiscoverNavigator discoverNavigator)
        : base(dialogs)
    {
        _images = images;
        _settings = settings;
        _discoverNavigator = discoverNavigator;
        // Toggling discovery elsewhere only needs this binding refreshed; nothing else on the page
        // depends on it.
        _discoverNavigator.ConfigUpdated += (_, _) => OnPropertyChanged(nameof(IsDiscoverEnabled));

        _isGuideExpanded = !settings.Current.PbrGuideDismissed;

        SourceChannelOptions = new[]
        {
            new PbrSourceChannelOptionItem(PbrChannelSourceKind.Red, "默认提取（黑白图 / 红 R 层）"),
            new PbrSourceChannelOptionItem(PbrChannelSourceKind.Green, "仅取绿(G)层"),
            new PbrSourceChannelOptionItem(PbrChannelSourceKind.Blue, "仅取蓝(B)层"),
            new PbrSourceChannelOptionItem(PbrChannelSourceKind.Alpha, "仅取透明(A)层"),
            new PbrSourceChannelOptionItem(PbrChannelSourceKind.Luminance, "按彩色图亮度提取"),
        };

        PackPresetOptions = new[]
        {
            new PbrPackPresetOptionItem(PbrPackPresetKind.UeOrm, "UE ORM（R=AO, G=粗糙, B=金属）"),
            new PbrPackPresetOptionItem(PbrPackPresetKind.UnityHdrpMaskMap, "Unity HDRP Mask Map（RGBA 四合一）"),
            new PbrPackPresetOptionItem(PbrPackPresetKind.UnityStandardMetallic, "Unity 标准 / URP（R=金属, A=光滑）"),
            new PbrPackPresetOptionItem(PbrPackPresetKind.Custom, "自定义 RGBA 四通道"),
        };

        ConvertPresetOptions = new[]
        {
            new PbrConvertPresetOptionItem(PbrConvertPresetKind.UeOrmToUnityHdrpMask, "UE ORM → Unity HDRP Mask Map"),
            new PbrConvertPresetOptionItem(PbrConvertPresetKind.UeOrmToUnityStandard, "UE ORM → Unity 标准 / URP"),
            new PbrConvertPresetOptionItem(PbrConvertPresetKind.UnityHdrpMaskToUeOrm, "Unity HDRP Mask Map → UE ORM"),
            new PbrConvertPresetOptionItem(PbrConvertPresetKind.UnityStandardToUeOrm, "Unity 标准 / URP → UE ORM"),
            new PbrConvertPresetOptionItem(PbrConvertPresetKind.UnityStandardToHdrpMask, "Unity 标准 / URP → Unity HDRP Mask Map"),
            new PbrConvertPresetOptionItem(PbrConvertPresetKind.UnityHdrpMaskToStandard, "Unity HDRP Mask Map → Unity 标准 / URP"),
            new PbrConvertPresetOptionItem(PbrConvertPresetKind.InvertRoughnessSmoothness, "粗糙度 ↔ 光滑度互转（UE ↔ Unity 反光反转）"),
        };

        SplitPresetOptions = new[]
        {
            new PbrSplitPresetOptionItem(PbrSplitPresetKind.UeOrm, "UE ORM（AO / 粗糙度 / 金属度）"),
            new PbrSplitPresetOptionItem(PbrSplitPresetKind.UnityHdrpMaskMap, "Unity HDRP Mask Map（RGBA）"),
            new PbrSplitPresetOptionItem(PbrSplitPresetKind.UnityStandardMetallic, "Unity 标准 / URP（金属度 / 光滑度）"),
            new PbrSplitPresetOptionItem(PbrSplitPresetKind.GenericRgba, "通用 RGBA 四通道"),
        };

        SizeAlignmentOptions = new[]
        {
            new PbrSizeAlignmentOptionItem(PbrSizeAlignment.MatchLargest, "按最大图尺寸对齐（推荐，不丢细节）"),
            new PbrSizeAlignmentOptionItem(PbrSizeAlignment.MatchSmallest, "按最小图尺寸对齐"),
            new PbrSizeAlignmentOptionItem(PbrSizeAlignment.MatchFirst, "按第一张已选贴图尺寸对齐"),
        };

        PackTargetFormatOptions = new[]
        {
            new TargetFormatOptionItem(TextureTargetFormat.Png, "PNG（无损 / 支持透明和 16 位，推荐）"),
            new TargetFormatOptionItem(TextureTargetFormat.Tga, "TGA（引擎常用 / 无损支持透明）"),
            new TargetFormatOptionItem(TextureTargetFormat.Bmp, "BMP（无压缩 / 体积大）"),
        };

        BatchTargetFormatOptions = new[]
        {
            new TargetFormatOptionItem(TextureTargetFormat.Png, "PNG（无损 / 支持透明和 16 位，推荐）"),
            new TargetFormatOptionItem(TextureTargetFormat.KeepOriginal, "保持原格式"),
            new TargetFormatOptionItem(TextureTargetFormat.Tga, "TGA（引擎常用 / 无损支持透明）"),
            new TargetFormatOptionItem(TextureTargetFormat.Bmp, "BMP（无压缩 / 体积大）"),
        };

        // Four slots for R, G, B and A. Each slot receives callbacks so that a config change, a
        // picker click or a drop on that slot routes back into this view model.
        for (var i = 0; i < 4; i++)
        {
            PackSlots.Add(new PbrPackSlotViewModel(
                i,
                SourceChannelOptions,
                OnPackConfigChanged,
                PickSlotFileAsync,
                DropSlotFilesAsync));
        }

        // Field assignments, not property sets, so that no OnSelected...Changed handler fires
        // before the preset state below has been applied.
        _selectedPackPresetOption = PackPresetOptions[0];
        _selectedConvertPresetOption = ConvertPresetOptions[0];
        _selectedSplitPresetOption = SplitPresetOptions[0];
        _selectedSizeAlignmentOption = SizeAlignmentOptions[0];
        _selectedPackTargetFormatOption = PackTargetFormatOptions[0];
        _selectedBatchTargetFormatOption = BatchTargetFormatOptions[0];

        // Forces a file-name suggestion so PackOutputFileName matches the first pack preset;
        // _packFileNameCustomized is still false at this point.
        ApplyPackPreset(PackPresetOptions[0].Preset, resetFileNameSuggestion: true);
        ApplyConvertPreset(ConvertPresetOptions[0].Preset);
        ApplySplitPreset(SplitPresetOptions[0].Preset);
        UpdateStep1Summary();
        RefreshPlanOnly();
    }

    /// <summary>
    /// Reads the navigator live; the ConfigUpdated handler in the constructor raises the change
    /// notification for it.
    /// </summary>
    public bool IsDiscoverEnabled => _discoverNavigator.IsDiscoverEnabled;

    [RelayCommand]
    private void OpenDiscoverFreeMaterials()
    {
        _discoverNavigator.OpenFreeMaterials();
    }

    public IReadOnlyList<PbrSourceChannelOptionItem> SourceChannelOptions { get; }
    public IReadOnlyList<PbrPackPresetOptionItem> PackPresetOptions { get; }
    public IReadOnlyList<PbrConvertPresetOptionItem> ConvertPresetOptions { get; }
    public IReadOnlyList<PbrSplitPresetOptionItem> SplitPresetOptions { get; }
    public IReadOnlyList<PbrSizeAlignmentOptionItem> SizeAlignmentOptions { get; }
    public IReadOnlyList<TargetFormatOptionItem> PackTargetFormatOptions { get; }
    public IReadOnlyList<TargetFormatOptionItem> BatchTargetFormatOptions { get; }

    /// <summary>
    /// The default branch covers Split mode.
    /// </summary>
    public override string Step1Title => WorkMode switch
    {
        PbrWorkMode.Pack => "选通道贴图",
        PbrWorkMode.Convert => "选贴图",
        _ => "选打包贴图",
    };

    public override string Step1Subtitle => WorkMode switch
    {
        PbrWorkMode.Pack => "分配 R / G / B / A 通道源图",
        PbrWorkMode.Convert => "添加或拖入要互转的贴图",
        _ => "添加或拖入要拆分的打包图",
    };

    public override string Step2Title => "参数与预览";
    public override string Step2Subtitle => "检查通道效果与输出设置";
    public override string Step3Title => "保存与结果";
    public override string Step3Subtitle => "执行并查看结果";
    public override string Step1NextButtonText => "下一步：参数与预览";

    public override string Step2ExecuteButtonText => WorkMode switch
    {
        PbrWorkMode.Pack => "开始打包",
        PbrWorkMode.Convert => "开始转换",
        _ => "开始拆分",
    };

    /// <summary>
    /// Radio-button binding: only a true value changes the mode, so the unchecked radio in the
    /// group cannot reset the mode to something else. The other mode flags and the view-mode flags
    /// below follow the same rule.
    /// </summary>
    public bool IsPackMode
    {
        get => WorkMode == PbrWorkMode.Pack;
        set
        {
            if (value)
            {
                WorkMode = PbrWorkMode.Pack;
            }
        }
    }

    public bool IsConvertMode
    {
        get => WorkMode == PbrWorkMode.Convert;
        set
        {
            if (value)
            {
                WorkMode = PbrWorkMode.Convert;
            }
        }
    }

    public bool IsSplitMode
    {
        get => WorkMode == PbrWorkMode.Split;
        set
        {
            if (value)
            {
                WorkMode = PbrWorkMode.Split;
            }
        }
    }

    /// <summary>
    /// Convert and Split both work on the Files list, whereas Pack works on PackSlots.
    /// </summary>
    public bool IsBatchFileMode => WorkMode is PbrWorkMode.Convert or PbrWorkMode.Split;

    public bool HasFiles => Files.Count > 0;
    /// <summary>
    /// Step 1 inputs are editable only while the wizard is on step 1 and not busy; drops and slot
    /// pickers check this before doing anything.
    /// </summary>
    public bool CanEditStep1 => IsStep1 && !IsBusy;
    public bool IsGuideCollapsed => !IsGuideExpanded;
    [RelayCommand] private void ToggleGuide() => IsGuideExpanded = !IsGuideExpanded;
    /// <summary>
    /// Besides collapsing the guide, persists the dismissal so that the constructor starts with it
    /// collapsed next time.
    /// </summary>
    [RelayCommand]
    private void DismissGuide()
    {
        IsGuideExpanded = false;
        _settings.Current.PbrGuideDismissed = true;
        _settings.Save();
    }
    public bool HasStep1Badge => !string.IsNullOrWhiteSpace(Step1BadgeText);
    public bool HasPackAutoMatchFeedback => !string.IsNullOrWhiteSpace(PackAutoMatchFeedback);

    /// <summary>
    /// Inverse of UsePackCustomOutputDirectory for a radio pair. Setting it false does nothing; the
    /// other radio turns the custom directory on.
    /// </summary>
    public bool IsPackSaveToSourceFolder
    {
        get => !UsePackCustomOutputDirectory;
        set
        {
            if (value)
            {
                UsePackCustomOutputDirectory = false;
            }
        }
    }

    /// <summary>
    /// The alpha toggle is shown only for the Custom pack preset; other presets take IncludeAlpha
    /// from their preset info in ApplyPackPreset.
    /// </summary>
    public bool ShowCustomAlphaExportToggle => IsPackMode && SelectedPackPresetOption.Preset == PbrPackPresetKind.Custom;
    /// <summary>
    /// The mirror option applies to the Unity Standard target: packing with that preset, or
    /// converting into it from UE ORM or HDRP Mask Map.
    /// </summary>
    public bool ShowUnityStandardMirrorOption =>
        (IsPackMode && SelectedPackPresetOption.Preset == PbrPackPresetKind.UnityStandardMetallic)
        || (IsConvertMode && SelectedConvertPresetOption.Preset is PbrConvertPresetKind.UeOrmToUnityStandard or PbrConvertPresetKind.UnityHdrpMaskToStandard);
    public bool IsSaveAsNewMode
    {
        get => !IsOverwriteMode;
        set
        {
            if (value)
            {
                IsOverwriteMode = false;
            }
        }
    }

    public bool IsSaveToSourceFolder
    {
        get => !UseCustomOutputDirectory;
        set
        {
            if (value)
            {
                UseCustomOutputDirectory = false;
            }
        }
    }

    /// <summary>
    /// The conditional operator binds looser than ||, so outside pack mode the result is "target is
    /// TGA, or keep-original with at least one TGA source". In pack mode only the pack target
    /// format counts.
    /// </summary>
    public bool ShowTgaCompressionOption =>
        IsPackMode
            ? SelectedPackTargetFormatOption.Format == TextureTargetFormat.Tga
            : SelectedBatchTargetFormatOption.Format == TextureTargetFormat.Tga
              || (SelectedBatchTargetFormatOption.Format == TextureTargetFormat.KeepOriginal
                  && Files.Any(f => f.Source.Metadata.Format == ImageFileFormat.Tga));

    /// <summary>
    /// In pack mode, 16-bit output is offered only for a PNG target with at least one active slot
    /// deeper than 8 bits. In batch modes it needs any file deeper than 8 bits and a PNG or
    /// keep-original target.
    /// </summary>
    public bool Show16BitOption
    {
        get
        {
            if (IsPackMode)
            {
                var has16BitSource = PackSlots.Any(s => s.IsActiveInPreset && s.Metadata?.BitsPerChannel > 8);
                return has16BitSource && SelectedPackTargetFormatOption.Format == TextureTargetFormat.Png;
            }

            return Files.Any(f => f.Source.Metadata.BitsPerChannel > 8)
                   && SelectedBatchTargetFormatOption.Format is TextureTargetFormat.KeepOriginal or TextureTargetFormat.Png;
        }
    }

    public bool HasEngineUsageTip => !string.IsNullOrWhiteSpace(EngineUsageTip);

    public bool ShowChannelViewSelector => IsPackMode || IsConvertMode;
    public bool ShowSplitPreviewSelector => IsSplitMode;

    public bool IsViewOpaqueRgb
    {
        get => PreviewViewMode == PbrPreviewViewMode.OpaqueRgb;
        set { if (value) { PreviewViewMode = PbrPreviewViewMode.OpaqueRgb; } }
    }

    public bool IsViewFullRgba
    {
        get => PreviewViewMode == PbrPreviewViewMode.FullRgba;
        set { if (value) { PreviewViewMode = PbrPreviewViewMode.FullRgba; } }
    }

    public bool IsViewR
    {
        get => PreviewViewMode == PbrPreviewViewMode.ChannelR;
        set { if (value) { PreviewViewMode = PbrPreviewViewMode.ChannelR; } }
    }

    public bool IsViewG
    {
        get => PreviewViewMode == PbrPreviewViewMode.ChannelG;
        set { if (value) { PreviewViewMode = PbrPreviewViewMode.ChannelG; } }
    }

    public bool IsViewB
    {
        get => PreviewViewMode == PbrPreviewViewMode.ChannelB;
        set { if (value) { PreviewViewMode = PbrPreviewViewMode.ChannelB; } }
    }

    public bool IsViewA
    {
        get => PreviewViewMode == PbrPreviewViewMode.ChannelA;
        set { if (value) { PreviewViewMode = PbrPreviewViewMode.ChannelA; } }
    }

    /// <summary>
    /// Only batch modes with at least two files can step through preview items; split mode steps
    /// through channels instead via the same commands.
    /// </summary>
    public bool CanSwitchPreviewItem => IsBatchFileMode && Files.Count > 1;

    /// <summary>
    /// PreviewIndex is clamped before use, so a stale index never indexes past the list: with three
    /// files and PreviewIndex 5 the text reads "3 / 3 · name". Pack mode shows the trimmed output
    /// file name instead.
    /// </summary>
    public string PreviewIndexText =>
        IsPackMode
            ? (string.IsNullOrWhiteSpace(PackOutputFileName) ? "打包成品" : PackOutputFileName.Trim())
            : Files.Count == 0
                ? "0 / 0"
                : $"{(Math.Clamp(PreviewIndex, 0, Files.Count - 1) + 1)} / {Files.Count} · {Files[Math.Clamp(PreviewIndex, 0, Files.Count - 1)].FileName}";

    /// <summary>
    /// Counts only checked channels and clamps the index into them: with two checked channels and
    /// SplitPreviewChannelIndex 4 the label reads "2/2 · name".
    /// </summary>
    public string SplitPreviewLabel
    {
        get
        {
            var selected = SplitChannels.Where(c => c.IsSelected).ToList();
            if (selected.Count == 0)
            {
                return "未勾选导出通道";
            }

            var index = Math.Clamp(SplitPreviewChannelIndex, 0, selected.Count - 1);
            return $"{index + 1}/{selected.Count} · {selected[index].DisplayName}";
        }
    }

    /// <summary>
    /// Every property whose value depends on WorkMode is listed here so that bindings refresh on a
    /// mode switch. OnWorkModeChanged covers the rest; a new mode-dependent property needs an entry
    /// in one of the two places.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowChannelViewSelector))]
    [NotifyPropertyChangedFor(nameof(ShowSplitPreviewSelector))]
    [NotifyPropertyChangedFor(nameof(ShowTgaCompressionOption))]
    [NotifyPropertyChangedFor(nameof(Show16BitOption))]
    [NotifyPropertyChangedFor(nameof(ShowUnityStandardMirrorOption))]
    [NotifyPropertyChangedFor(nameof(IsPackMode))]
    [NotifyPropertyChangedFor(nameof(IsConvertMode))]
    [NotifyPropertyChangedFor(nameof(IsSplitMode))]
    [NotifyPropertyChangedFor(nameof(IsBatchFileMode))]
    [NotifyPropertyChangedFor(nameof(Step1Title))]
    [NotifyPropertyChangedFor(nameof(Step1Subtitle))]
    [NotifyPropertyChangedFor(nameof(Step2ExecuteButtonText))]
    private PbrWorkMode _workMode;

    [ObservableProperty] private bool _isInspecting;
    [ObservableProperty] private bool _has16BitFiles;

    /// <summary>
    /// Non-nullable backing field; it is assigned in the constructor before any code reads it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowCustomAlphaExportToggle))]
    [NotifyPropertyChangedFor(nameof(ShowUnityStandardMirrorOption))]
    private PbrPackPresetOptionItem _selectedPackPresetOption;
    [ObservableProperty] private bool _unityStandardMirrorRgbMetallic;
    [ObservableProperty] private PbrSizeAlignmentOptionItem _selectedSizeAlignmentOption;
    [ObservableProperty] private bool _hasPackSizeMismatch;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowTgaCompressionOption))]
    [NotifyPropertyChangedFor(nameof(Show16BitOption))]
    private TargetFormatOptionItem _selectedPackTargetFormatOption;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPackSaveToSourceFolder))]
    private bool _usePackCustomOutputDirectory;
    [ObservableProperty] private bool _packOverwriteExisting;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowUnityStandardMirrorOption))]
    private PbrConvertPresetOptionItem _selectedConvertPresetOption;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSaveAsNewMode))]
    private bool _isOverwriteMode;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSaveToSourceFolder))]
    private bool _useCustomOutputDirectory;

    [ObservableProperty] private PbrSplitPresetOptionItem _selectedSplitPresetOption;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowTgaCompressionOption))]
    [NotifyPropertyChangedFor(nameof(Show16BitOption))]
    private TargetFormatOptionItem _selectedBatchTargetFormatOption;

    [ObservableProperty] private bool _hasFormatWarning;
    [ObservableProperty] private bool _hasSourceAlphaWarning;
    [ObservableProperty] private bool _has16BitNote;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsViewOpaqueRgb))]
    [NotifyPropertyChangedFor(nameof(IsViewFullRgba))]
    [NotifyPropertyChangedFor(nameof(IsViewR))]
    [NotifyPropertyChangedFor(nameof(IsViewG))]
    [NotifyPropertyChangedFor(nameof(IsViewB))]
    [NotifyPropertyChangedFor(nameof(IsViewA))]
    private PbrPreviewViewMode _previewViewMode;

    /// <summary>
    /// PreviewIndex is not clamped when set; readers clamp it, and RemoveFile pulls it back into
    /// range.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PreviewIndexText))]
    [NotifyPropertyChangedFor(nameof(CanSwitchPreviewItem))]
    private int _previewIndex;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SplitPreviewLabel))]
    private int _splitPreviewChannelIndex;

    [ObservableProperty] private System.Windows.Media.Imaging.BitmapSource? _previewOriginalBitmap;
    [ObservableProperty] private System.Windows.Media.Imaging.BitmapSource? _previewProcessedBitmap;
    [ObservableProperty] private bool _showOriginalPreview;
    [ObservableProperty] private bool _isRenderingPreview;

    public Task OnNavigatedToAsync()
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Leaving the page cancels any scan and any preview render in flight so that their background
    /// work stops.
    /// </summary>
    public Task OnNavigatedFromAsync()
    {
        _inspectCts?.Cancel();
        _previewCts?.Cancel();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Cached preview buffers belong to the previous mode's preview, so they are dropped before the
    /// summary and plan are rebuilt for the new mode.
    /// </summary>
    partial void OnWorkModeChanged(PbrWorkMode value)
    {
        ClearPreviewCache();
        UpdateStep1Summary();
        RefreshPlanOnly();
        OnPropertyChanged(nameof(PreviewIndexText));
        OnPropertyChanged(nameof(CanSwitchPreviewItem));
    }

    /// <summary>
    /// The name suggestion follows the new preset only if the user has not typed their own name.
    /// </summary>
    partial void OnSelectedPackPresetOptionChanged(PbrPackPresetOptionItem value)
    {
        ApplyPackPreset(value.Preset, resetFileNameSuggestion: !_packFileNameCustomized);
        OnOptionsChanged();
    }

    partial void OnPackIncludeAlphaChanged(bool value) => OnOptionsChanged();
    partial void OnUnityStandardMirrorRgbMetallicChanged(bool value) => OnOptionsChanged();
    partial void OnSelectedSizeAlignmentOptionChanged(PbrSizeAlignmentOptionItem value) => OnOptionsChanged();
    partial void OnSelectedPackTargetFormatOptionChanged(TargetFormatOptionItem value) => OnOptionsChanged();
    partial void OnUsePackCustomOutputDirectoryChanged(bool value) => RefreshPlanOnly();
    partial void OnPackCustomOutputDirectoryChanged(string value) => RefreshPlanOnly();
    /// <summary>
    /// Only user edits mark the name as customized; writes made inside SuggestPackFileNameIfNeeded
    /// arrive with the suppression flag set and leave it alone.
    /// </summary>
    partial void OnPackOutputFileNameChanged(string value)
    {
        if (!_suppressPresetSideEffects)
        {
            _packFileNameCustomized = true;
        }

        RefreshPlanOnly();
        OnPropertyChanged(nameof(PreviewIndexText));
    }
    partial void OnPackOverwriteExistingChanged(bool value) => RefreshPlanOnly();

    partial void OnSelectedConvertPresetOptionChanged(PbrConvertPresetOptionItem value)
    {
        ApplyConvertPreset(value.Preset);
        OnOptionsChanged();
    }

    partial void OnIsOverwriteModeChanged(bool value) => RefreshPlanOnly();
    partial void OnUseCustomOutputDirectoryChanged(bool value) => RefreshPlanOnly();
    partial void OnCustomOutputDirectoryChanged(string value) => RefreshPlanOnly();
    partial void OnFileNameSuffixChanged(string value) => RefreshPlanOnly();
    partial void OnPreserveFolderStructureChanged(bool value) => RefreshPlanOnly();

    partial void OnSelectedSplitPresetOptionChanged(PbrSplitPresetOptionItem value)
    {
        ApplySplitPreset(value.Preset);
        OnOptionsChanged();
    }

    partial void OnSelectedBatchTargetFormatOptionChanged(TargetFormatOptionItem value) => OnOptionsChanged();
    partial void OnTgaUseRleChanged(bool value) => OnOptionsChanged();
    partial void OnPreserve16BitChanged(bool value) => OnOptionsChanged();

    /// <summary>
    /// A view switch re-renders at once, skipping the debounce; outside step 2 no preview is shown,
    /// so nothing is rendered.
    /// </summary>
    partial void OnPreviewViewModeChanged(PbrPreviewViewMode value)
    {
        if (IsStep2)
        {
            SchedulePreviewRender(immediate: true);
        }
    }

    /// <summary>
    /// Called by slots through their callback and after slot assignments here. It clears the pack
    /// signature because a slot's source may have changed even if the options string would compare
    /// equal.
    /// </summary>
    private void OnPackConfigChanged()
    {
        _cachedPackSignature = null;
        UpdateStep1Summary();
        OnOptionsChanged();
    }

    /// <summary>
    /// Common path for option changes: invalidate the composed pack cache, recompute the plan, and
    /// on step 2 schedule a debounced preview.
    /// </summary>
    private void OnOptionsChanged()
    {
        _cachedPackSignature = null;
        RefreshPlanOnly();
        if (IsStep2)
        {
            SchedulePreviewRender();
        }
    }

    [RelayCommand]
    private async Task AddFilesAsync()
    {
        // The picker title follows the mode; every mode routes the chosen paths through
        // AddPathsForCurrentModeAsync.
        var title = IsPackMode
            ? "选择贴图（可一次多选自动匹配到各通道）"
            : IsConvertMode
                ? "选择要互转的 PBR 贴图"
                : "选择要拆分的打包贴图";
        const string filter = "常见贴图文件 (*.png;*.jpg;*.jpeg;*.tga;*.bmp)|*.png;*.jpg;*.jpeg;*.tga;*.bmp|"
                              + "PNG 图片 (*.png)|*.png|"
                              + "JPG 图片 (*.jpg;*.jpeg)|*.jpg;*.jpeg|"
                              + "TGA 贴图 (*.tga)|*.tga|"
                              + "BMP 位图 (*.bmp)|*.bmp|"
                              + "所有支持图片 (*.png;*.jpg;*.jpeg;*.tga;*.bmp;*.tif;*.tiff;*.ico)|*.png;*.jpg;*.jpeg;*.tga;*.bmp;*.tif;*.tiff;*.ico";

        // Multiple selection lets a whole texture set be matched to channels by name in pack mode.
        var paths = Dialogs.PickFiles(title, filter, multiselect: true);
        if (paths.Count > 0)
        {
            await AddPathsForCurrentModeAsync(paths);
        }
    }

    [RelayCommand]
    private async Task AddFolderAsync()
    {
        var paths = Dialogs.PickFolders("选择包含贴图的文件夹");
        if (paths.Count > 0)
        {
            await AddPathsForCurrentModeAsync(paths);
        }
    }

    /// <summary>
    /// Drops are ignored unless step 1 is editable, and a null or empty path array is ignored as
    /// well.
    /// </summary>
    [RelayCommand]
    private Task DropFilesAsync(string[]? paths)
    {
        if (!CanEditStep1 || paths is null || paths.Length == 0)
        {
            return Task.CompletedTask;
        }

        return AddPathsForCurrentModeAsync(paths);
    }

    /// <summary>
    /// Pack mode distributes the paths over channel slots by file name; the other modes append them
    /// to the batch list.
    /// </summary>
    public Task AddPathsForCurrentModeAsync(IEnumerable<string> rawPaths)
    {
        if (IsPackMode)
        {
            return AssignPackFilesByNameAsync(rawPaths);
        }

        return AddBatchPathsAsync(rawPaths);
    }

    /// <summary>
    /// Picks one file for one specific slot; the file name is still inspected to decide whether to
    /// turn on roughness/smoothness inversion.
    /// </summary>
    private async Task PickSlotFileAsync(PbrPackSlotViewModel slot)
    {
        if (!CanEditStep1)
        {
            return;
        }

        const string filter = "常见贴图文件 (*.png;*.jpg;*.jpeg;*.tga;*.bmp)|*.png;*.jpg;*.jpeg;*.tga;*.bmp|"
                              + "PNG 图片 (*.png)|*.png|"
                              + "JPG 图片 (*.jpg;*.jpeg)|*.jpg;*.jpeg|"
                              + "TGA 贴图 (*.tga)|*.tga|"
                              + "BMP 位图 (*.bmp)|*.bmp|"
                              + "所有支持图片 (*.png;*.jpg;*.jpeg;*.tga;*.bmp;*.tif;*.tiff;*.ico)|*.png;*.jpg;*.jpeg;*.tga;*.bmp;*.tif;*.tiff;*.ico";

        var paths = Dialogs.PickFiles($"为 {slot.ChannelTag} 通道（{slot.RoleTitle}）选择贴图", filter, multiselect: false);
        if (paths.Count > 0)
        {
            await AssignSingleSlotAsync(slot, paths[0]);
        }
    }

    /// <summary>
    /// Several paths dropped on one slot are first expanded into image files without
    /// subdirectories. Exactly one result goes into this slot, more than one falls back to
    /// name-based matching over all slots, and none does nothing.
    /// </summary>
    private async Task DropSlotFilesAsync(PbrPackSlotViewModel slot, string[] paths)
    {
        if (!CanEditStep1 || paths.Length == 0)
        {
            return;
        }

        using var cts = new CancellationTokenSource();
        CancellationToken ct;
        // Takes over the inspect slot and cancels whatever scan was running, so a newer drop
        // supersedes an older one.
        Interlocked.Exchange(ref _inspectCts, cts)?.Cancel();
        ct = cts.Token;

        List<string> files;
        try
        {
            files = await Task.Run(() => ImageService.CollectImageFiles(paths, false, ct), ct);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        finally
        {
            // Releases the field only if it still holds this instance; a newer scan that replaced
            // it keeps ownership.
            Interlocked.CompareExchange(ref _inspectCts, null, cts);
        }

        if (files.Count == 1)
        {
            await AssignSingleSlotAsync(slot, files[0]);
        }
        else if (files.Count > 1)
        {
            await AssignPackFilesByNameAsync(files);
        }
    }

    /// <summary>
    /// Any failure while inspecting the file is reported in PackAutoMatchFeedback and leaves the
    /// slot unchanged.
    /// </summary>
    private async Task AssignSingleSlotAsync(PbrPackSlotViewModel slot, string rawPath)
    {
        try
        {
            var metadata = await Task.Run(() => _images.Inspect(rawPath));
            var detected = PbrChannelProcessor.IdentifyChannelRoleFromFileName(rawPath);
            // The slot's expected role decides inversion: a smoothness file in a roughness slot,
            // or the reverse, is inverted; any other pairing is not.
            var (autoInvert, invertNote) = ResolveAutoInvertForSlot(slot.ExpectedRole, detected);
            slot.SetSource(rawPath, metadata, autoInvert, invertNote);
            SuggestPackFileNameIfNeeded();
            PackAutoMatchFeedback = string.Empty;
            OnPackConfigChanged();
        }
        catch (Exception ex)
        {
            PackAutoMatchFeedback = $"读取 {Path.GetFileName(rawPath)} 失败：{ex.Message}";
        }
    }

    /// <summary>
    /// Scans the given paths (folders recursively), inspects each image, detects its channel role
    /// from the file name, and places it in the matching active slot. Files whose inspection throws
    /// are skipped without being counted; files without a slot are counted as unmatched.
    /// </summary>
    public async Task AssignPackFilesByNameAsync(IEnumerable<string> rawPaths)
    {
        var candidatePaths = rawPaths.Where(p => !string.IsNullOrWhiteSpace(p)).ToArray();
        if (candidatePaths.Length == 0)
        {
            return;
        }

        using var cts = new CancellationTokenSource();
        CancellationToken ct;
        Interlocked.Exchange(ref _inspectCts, cts)?.Cancel();
        ct = cts.Token;
        // IsInspecting and the status text belong to this scan until the finally block confirms it
        // is still the current owner.
        IsInspecting = true;
        InspectStatusText = "正在扫描并识别通道贴图…";

        try
        {
            var files = await Task.Run(() => ImageService.CollectImageFiles(candidatePaths, true, ct), ct);
            if (files.Count == 0)
            {
                PackAutoMatchFeedback = "没有找到支持的贴图文件（PNG / JPG / TGA / BMP / TIFF）。";
                return;
            }

            var filledSlots = new HashSet<PbrPackSlotViewModel>();
            var unmatched = new List<string>();
            var invertedNotes = new List<string>();
            foreach (var file in files)
            {
                ct.ThrowIfCancellationRequested();
                ImageMetadata metadata;
                try
                {
                    // Cancellation is rethrown so that the whole scan stops; any other inspection
                    // error skips just this file.
                    metadata = await Task.Run(() => _images.Inspect(file), ct);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch
                {
                    continue;
                }

                var detected = PbrChannelProcessor.IdentifyChannelRoleFromFileName(file);
                // Files are processed in order, and SetSource overwrites. If two files resolve to
                // the same slot, the later one wins and the slot is counted once.
                var slot = FindSlotForRole(detected);
                if (slot is not null)
                {
                    var (autoInvert, invertNote) = ResolveAutoInvertForSlot(slot.ExpectedRole, detected);
                    slot.SetSource(file, metadata, autoInvert, invertNote);
                    filledSlots.Add(slot);
                    if (autoInvert)
                    {
                        invertedNotes.Add($"{slot.ChannelTag}({Path.GetFileName(file)})");
                    }
                }
                else
                {
                    unmatched.Add(file);
                }
            }

            // Counts distinct slots, not files: two files that both resolve to the AO slot give a
            // count of 1.
            var matched = filledSlots.Count;
            if (matched > 0)
            {
                SuggestPackFileNameIfNeeded();
                OnPackConfigChanged();
            }

            // Feedback priority: no match at all, then unmatched files, then automatic inversions,
            // then plain success. When both unmatched and inverted files exist, only the unmatched
            // message is shown.
            if (matched == 0)
            {
                PackAutoMatchFeedback = "未能从文件名自动分辨 AO / 粗糙度 / 光滑度 / 金属度，请直接在下方对应通道点击「选择…」。";
            }
            else if (unmatched.Count > 0)
            {
                PackAutoMatchFeedback = $"已自动归位 {matched} 张通道图；另有 {unmatched.Count} 张未识别出后缀，可手动点对应通道选择。";
            }
            else if (invertedNotes.Count > 0)
            {
                PackAutoMatchFeedback = $"已自动归位 {matched} 张贴图，并对 {string.Join("、", invertedNotes)} 自动开启了粗糙度 ↔ 光滑度反转。";
            }
            else
            {
                PackAutoMatchFeedback = $"已按文件名自动归位 {matched} 张通道贴图。";
            }
        }
        catch (OperationCanceledException)
        {
            // A user cancel leaves this scan as the current owner, so "stopped" is shown. A newer
            // scan that replaced this one keeps its own feedback untouched.
            if (ReferenceEquals(_inspectCts, cts))
            {
                PackAutoMatchFeedback = "已停止扫描。";
            }
        }
        finally
        {
            // CompareExchange returns the previous value; it equals cts only when no newer scan
            // took over, and only then are the busy flag and status cleared.
            if (Interlocked.CompareExchange(ref _inspectCts, null, cts) == cts)
            {
                IsInspecting = false;
                InspectStatusText = string.Empty;
            }
        }
    }

    /// <summary>
    /// Exact role matches on active slots come first. Roughness and smoothness then fall back to
    /// each other's slot, so a smoothness file can fill a roughness slot, where
    /// ResolveAutoInvertForSlot turns on inversion. Unknown and any other unmatched role return
    /// null.
    /// </summary>
    private PbrPackSlotViewModel? FindSlotForRole(PbrChannelRole role)
    {
        if (role == PbrChannelRole.Unknown)
        {
            return null;
        }

        var direct = PackSlots.FirstOrDefault(s => s.IsActiveInPreset && s.ExpectedRole == role);
        if (direct is not null)
        {
            return direct;
        }

        if (role == PbrChannelRole.Smoothness)
        {
            return PackSlots.FirstOrDefault(s => s.IsActiveInPreset && s.ExpectedRole == PbrChannelRole.Roughness);
        }

        if (role == PbrChannelRole.Roughness)
        {
            return PackSlots.FirstOrDefault(s => s.IsActiveInPreset && s.ExpectedRole == PbrChannelRole.Smoothness);
        }

        return null;
    }

    /// <summary>
    /// Returns inversion on together with a note only for the two roughness/smoothness cross cases.
    /// </summary>
    private static (bool AutoInvert, string? Note) ResolveAutoInvertForSlot(PbrChannelRole expected, PbrChannelRole detected)
    {
        if (expected == PbrChannelRole.Roughness && detected == PbrChannelRole.Smoothness)
        {
            return (true, "检测到光滑度图，已自动勾选反转 → 粗糙度");
        }

        if (expected == PbrChannelRole.Smoothness && detected == PbrChannelRole.Roughness)
        {
            return (true, "检测到粗糙度图，已自动勾选反转 → 光滑度");
        }

        return (false, null);
    }

    /// <summary>
    /// Empties every slot, restores the preset's slot metadata and forces a fresh default name,
    /// then clears the customized flag so later assignments can suggest names again.
    /// </summary>
    [RelayCommand]
    private void ClearPackSlots()
    {
        if (IsBusy)
        {
            return;
        }

        foreach (var slot in PackSlots)
        {
            slot.ClearSource();
        }

        ApplyPackPreset(SelectedPackPresetOption.Preset, resetFileNameSuggestion: true);
        PackAutoMatchFeedback = string.Empty;
        _packFileNameCustomized = false;
        OnPackConfigChanged();
    }

    /// <summary>
    /// Removes the item from both the list and the path set. The preview cache is dropped only if
    /// it holds this file.
    /// </summary>
    [RelayCommand]
    private void RemoveFile(TextureSourceItemViewModel? item)
    {
        if (item is null || IsBusy)
        {
            return;
        }

        _batchPathSet.Remove(item.FilePath);
        Files.Remove(item);
        if (string.Equals(_cachedConvertSourcePath, item.FilePath, StringComparison.OrdinalIgnoreCase))
        {
            ClearPreviewCache();
        }

        // Pulls the index back into range: with three files, index 2 and one removed, the index
        // becomes 1; an empty list gives 0.
        if (PreviewIndex >= Files.Count)
        {
            PreviewIndex = Math.Max(0, Files.Count - 1);
        }

        UpdateStep1Summary();
        RefreshPlanOnly();
    }

    /// <summary>
    /// Cancels scanning and preview first so that no background work appends to or renders from the
    /// list being cleared.
    /// </summary>
    [RelayCommand]
    private void ClearFiles()
    {
        if (IsBusy)
        {
            return;
        }

        _inspectCts?.Cancel();
        _previewCts?.Cancel();
        _batchPathSet.Clear();
        Files.Clear();
        ClearPreviewCache();
        PreviewIndex = 0;
        UpdateStep1Summary();
        RefreshPlanOnly();
    }

    [RelayCommand]
    private void CancelInspect()
    {
        _inspectCts?.Cancel();
    }

    /// <summary>
    /// Scans the paths recursively, drops paths already listed, inspects the rest on one background
    /// task, then appends the readable images on the calling thread. Images whose reported width or
    /// height is not positive are left out without counting as failures; inspection exceptions are
    /// counted.
    /// </summary>
    private async Task AddBatchPathsAsync(IEnumerable<string> rawPaths)
    {
        var candidatePaths = rawPaths.Where(p => !string.IsNullOrWhiteSpace(p)).ToArray();
        if (candidatePaths.Length == 0)
        {
            return;
        }

        using var cts = new CancellationTokenSource();
        CancellationToken ct;
        Interlocked.Exchange(ref _inspectCts, cts)?.Cancel();
        ct = cts.Token;
        IsInspecting = true;
        InspectStatusText = "正在扫描图片文件…";

        try
        {
            List<string> files;
            try
            {
                // Progress<T> posts its callback to the context captured at construction. The
                // ownership check keeps a superseded scan from overwriting the newer scan's status
                // text.
                var scanProgress = new Progress<int>(count =>
                {
                    if (ReferenceEquals(_inspectCts, cts))
                    {
                        InspectStatusText = $"正在扫描图片文件（已发现 {count} 张）…";
                    }
                });
                files = await Task.Run(() => ImageService.CollectImageFiles(
                    candidatePaths,
                    includeSubdirectories: true,
                    ct,
                    onFoundCount: count => ((IProgress<int>)scanProgress).Report(count)), ct);
                // Deduplication uses the shared path set, so adding a folder twice inspects
                // nothing the second time.
                var toInspect = files.Where(p => !_batchPathSet.Contains(p)).ToList();
                if (toInspect.Count == 0)
                {
                    InspectStatusText = files.Count == 0 ? "没有找到支持的贴图文件（PNG / JPG / TGA / BMP / TIFF）。" : "选中的图片已经在列表里了。";
                    return;
                }

                InspectStatusText = $"正在读取贴图信息（0 / {toInspect.Count}）…";
                var added = new List<TextureSourceItemViewModel>(toInspect.Count);
                var failedCount = 0;
                var inspectProgress = new Progress<int>(done =>
                {
                    if (ReferenceEquals(_inspectCts, cts))
                    {
                        InspectStatusText = $"正在读取贴图信息（{done} / {toInspect.Count}）…";
                    }
                });

                // The added list and failedCount are written only inside this task and read only
                // after it is awaited, so the loop needs no locking.
                await Task.Run(() =>
                {
                    for (var i = 0; i < toInspect.Count; i++)
                    {
                        ct.ThrowIfCancellationRequested();
                        var file = toInspect[i];
                        try
                        {
                            var metadata = _images.Inspect(file);
                            if (metadata.Width > 0 && metadata.Height > 0)
                            {
                                added.Add(new TextureSourceItemViewModel(new TextureSourceInfo(file, metadata)));
                            }
                        }
                        catch
                        {
                            failedCount++;
                        }

                        // Reports every 64 files and on the last one to limit UI updates: with 130
                        // files it reports 64, 128 and 130.
                        if ((i + 1) % 64 == 0 || i + 1 == toInspect.Count)
                        {
                            ((IProgress<int>)inspectProgress).Report(i + 1);
                        }
                    }
                }, ct);

                // Files and the path set are changed here on the awaiting thread, not inside the
                // background task; Add returning false skips a path that is already present.
                foreach (var item in added)
                {
                    if (_batchPathSet.Add(item.FilePath))
                    {
                        Files.Add(item);
                    }
                }

                UpdateStep1Summary();
                RefreshPlanOnly();
                // added.Count includes every readable image from this scan, before the duplicate
                // check just above.
                InspectStatusText = failedCount > 0 ? $"已加入 {added.Count} 张，另有 {failedCount} 个文件无法读取。" : string.Empty;
            }
            catch (OperationCanceledException)
            {
                InspectStatusText = "已停止扫描。";
            }
        }
        finally
        {
            // Unlike the pack scan, the status text is left in place so that the final message
            // (failures, "already listed", "stopped") stays visible.
            if (Interlocked.CompareExchange(ref _inspectCts, null, cts) == cts)
            {
                IsInspecting = false;
            }
        }
    }

    [RelayCommand]
    private void PickPackOutputDirectory()
    {
        // Choosing a folder also switches the pack output to the custom-folder option; each of the
        // two assignments refreshes the plan.
        var paths = Dialogs.PickFolders("选择打包贴图的保存文件夹");
        if (paths.Count > 0)
        {
            PackCustomOutputDirectory = paths[0];
            UsePackCustomOutputDirectory = true;
        }
    }

    [RelayCommand]
    private void PickOutputDirectory()
    {
        var paths = Dialogs.PickFolders("选择保存文件夹");
        if (paths.Count > 0)
        {
            CustomOutputDirectory = paths[0];
            UseCustomOutputDirectory = true;
        }
    }

    /// <summary>
    /// In split mode this cycles through the checked channels; otherwise it cycles through Files.
    /// Both wrap around: with three items, going back from 0 gives (0 - 1 + 3) % 3 = 2.
    /// </summary>
    [RelayCommand]
    private void PreviousPreviewItem()
    {
        if (IsSplitMode)
        {
            var selectedCount = SplitChannels.Count(c => c.IsSelected);
            if (selectedCount > 1)
            {
                SplitPreviewChannelIndex = (SplitPreviewChannelIndex - 1 + selectedCount) % selectedCount;
                SchedulePreviewRender(immediate: true);
            }
            return;
        }

        if (Files.Count <= 1)
        {
            return;
        }

        PreviewIndex = (PreviewIndex - 1 + Files.Count) % Files.Count;
        OnPropertyChanged(nameof(PreviewIndexText));
        SchedulePreviewRender(immediate: true);
    }

    /// <summary>
    /// Forward counterpart of PreviousPreviewItem: with three files, index 2 advances to (2 + 1) %
    /// 3 = 0.
    /// </summary>
    [RelayCommand]
    private void NextPreviewItem()
    {
        if (IsSplitMode)
        {
            var selectedCount = SplitChannels.Count(c => c.IsSelected);
            if (selectedCount > 1)
            {
                SplitPreviewChannelIndex = (SplitPreviewChannelIndex + 1) % selectedCount;
                SchedulePreviewRender(immediate: true);
            }
            return;
        }

        if (Files.Count <= 1)
        {
            return;
        }

        PreviewIndex = (PreviewIndex + 1) % Files.Count;
        OnPropertyChanged(nameof(PreviewIndexText));
        SchedulePreviewRender(immediate: true);
    }

    /// <summary>
    /// Always cycles through Files, whatever the mode, with the same wrap-around as
    /// PreviousPreviewItem.
    /// </summary>
    [RelayCommand]
    private void PreviousBatchFile()
    {
        if (Files.Count <= 1)
        {
            return;
        }

        PreviewIndex = (PreviewIndex - 1 + Files.Count) % Files.Count;
        OnPropertyChanged(nameof(PreviewIndexText));
        SchedulePreviewRender(immediate: true);
    }

    [RelayCommand]
    private void NextBatchFile()
    {
        if (Files.Count <= 1)
        {
            return;
        }

        PreviewIndex = (PreviewIndex + 1) % Files.Count;
        OnPropertyChanged(nameof(PreviewIndexText));
        SchedulePreviewRender(immediate: true);
    }

    /// <summary>
    /// Entering step 2 refreshes every computed visibility flag and label, then renders at once.
    /// Returning to step 1 cancels any preview in flight.
    /// </summary>
    protected override Task OnEnteredStepAsync(ToolWizardStep step)
    {
        OnPropertyChanged(nameof(CanEditStep1));

        if (step == ToolWizardStep.ConfigureAndPreview)
        {
            OnPropertyChanged(nameof(ShowTgaCompressionOption));
            OnPropertyChanged(nameof(Show16BitOption));
            OnPropertyChanged(nameof(ShowChannelViewSelector));
            OnPropertyChanged(nameof(ShowSplitPreviewSelector));
            OnPropertyChanged(nameof(PreviewIndexText));
            OnPropertyChanged(nameof(CanSwitchPreviewItem));
            OnPropertyChanged(nameof(SplitPreviewLabel));
            RefreshPlanOnly();
            SchedulePreviewRender(immediate: true);
            UpdateStep2FooterHint();
        }
        else if (step == ToolWizardStep.SelectSource)
        {
            _previewCts?.Cancel();
            UpdateStep1Summary();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Checks run before execution in this order. Pack needs a chosen folder when the custom folder
    /// is on, at least one active slot, and overwrite confirmation when the target exists. Convert
    /// overwrite confirms backup space for the originals. Split needs a checked channel. Returning
    /// false cancels the run.
    /// </summary>
    protected override async Task<bool> CanStartExecutionAsync()
    {
        if (IsPackMode)
        {
            if (UsePackCustomOutputDirectory && string.IsNullOrWhiteSpace(PackCustomOutputDirectory))
            {
                await DialogService.ShowNoticeAsync("请先选择保存文件夹", "你选择了“存到指定文件夹”，请先选一个输出目录，或者改为“存到源图所在文件夹”。");
                return false;
            }

            var packPlan = BuildPackPlan();
            if (packPlan.ActiveSlotCount == 0)
            {
                await DialogService.ShowNoticeAsync("请先选择贴图", "请至少为一个通道选择源图片。");
                return false;
            }

            // Only an existing target with overwrite turned on needs confirmation;
            // ResolvedOutputPath is used only in this case.
            if (PackOverwriteExisting && packPlan.TargetAlreadyExists)
            {
                return await ConfirmOverwriteBackupSpaceAsync(new[] { packPlan.ResolvedOutputPath! }, fileNoun: "已有贴图");
            }

            return true;
        }

        // A custom folder matters only when new files are written; overwrite-mode convert writes
        // over the originals and skips this check.
        if (IsSplitMode || (IsConvertMode && !IsOverwriteMode))
        {
            if (UseCustomOutputDirectory && string.IsNullOrWhiteSpace(CustomOutputDirectory))
            {
                await DialogService.ShowNoticeAsync("请先选择保存文件夹", "你选择了“存到指定文件夹”，请先选一个输出目录，或者改为“存到原图所在文件夹”。");
                return false;
            }
        }

        if (IsConvertMode)
        {
            var plan = PbrChannelProcessor.BuildConvertPlan(GetBatchSourceInfos(), BuildConvertOptions());
            if (IsOverwriteMode && !await ConfirmOverwriteBackupSpaceAsync(plan.FilesToOverwrite, fileNoun: "原图"))
            {
                return false;
            }
        }
        else if (IsSplitMode)
        {
            var selected = SplitChannels.Where(c => c.IsSelected).ToList();
            if (selected.Count == 0)
            {
                await DialogService.ShowNoticeAsync("请先勾选要拆出的通道", "请至少勾选一个需要导出的通道。");
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Runs the chosen mode with the shared progress reporter and passes a batch result to
    /// ApplyBatchResult together with the folder to open and an optional success notice.
    /// </summary>
    protected override async Task OnExecuteAsync(CancellationToken ct)
    {
        var progress = new Progress<ImageBatchProgress>(p => ReportProgress(p.Completed, p.Total, p.CurrentFileName));

        if (IsPackMode)
        {
            var packOptions = BuildPackOptions();
            var packResult = await PbrChannelProcessor.ExecutePackAsync(_images, packOptions, progress, ct);
            var itemStatus = packResult.Succeeded ? BatchItemStatus.Succeeded : BatchItemStatus.Failed;
            // The single pack output is wrapped as a one-item batch result so that the same result
            // display is used as for convert and split.
            var batchResult = new ImageBatchResult(
                new List<ImageBatchItemResult>
                {
                    new(
                        packResult.OutputPath ?? packOptions.OutputFilePath,
                        packResult.OutputPath,
                        itemStatus,
                        0,
                        packResult.OutputBytes,
                        packResult.Succeeded ? $"{packResult.Width}×{packResult.Height} · {packResult.BitsPerChannel}位 · {packResult.OutputPath}" : packResult.ErrorMessage),
                },
                BackupBatch: packResult.BackupBatch,
                WasCancelled: ct.IsCancellationRequested && !packResult.Succeeded);
            var folder = !string.IsNullOrWhiteSpace(packResult.OutputPath)
                ? Path.GetDirectoryName(packResult.OutputPath)
                : GetPackDefaultDirectory();
            var noticeMessage = packResult.Succeeded
                ? $"已按「{SelectedPackPresetOption.Label}」打包输出：{Path.GetFileName(packResult.OutputPath)}（{packResult.Width}×{packResult.Height}，{ByteSize.Format(packResult.OutputBytes)}）。\n{BuildEngineUsageTip()}"
                : null;
            ApplyBatchResult(batchResult, folder, noticeMessage);
            FooterHint = packResult.Succeeded
                ? "打包完成，可打开输出文件夹查看。"
                : "打包未完成，请查看原因。";
        }
        else if (IsConvertMode)
        {
            var sources = GetBatchSourceInfos();
            var options = BuildConvertOptions();
            var batchResult = await PbrChannelProcessor.ExecuteConvertAsync(_images, sources, options, progress, ct);
            var folder = ResolveBatchResultFolder(sources, batchResult);
            // The notice with the engine tip appears only for a clean run: at least one success,
            // no failures and no cancellation.
            var noticeMessage = batchResult.SucceededCount > 0 && !batchResult.WasCancelled && batchResult.FailedCount == 0
                ? $"已完成 {batchResult.SucceededCount} 张贴图的「{SelectedConvertPresetOption.Label}」转换。\n{BuildEngineUsageTip()}"
                : null;
            ApplyBatchResult(batchResult, folder, noticeMessage);
            FooterHint = batchResult.WasCancelled
                ? "已停止转换，已完成的文件已保存。"
                : IsOverwriteMode
                    ? "转换完成。需要时可点击上方「还原原文件」。"
                    : "转换完成，可打开输出文件夹查看。";
        }
        else
        {
            var sources = GetBatchSourceInfos();
            var options = BuildSplitOptions();
            var batchResult = await PbrChannelProcessor.ExecuteSplitAsync(_images, sources, options, progress, ct);
            var folder = ResolveBatchResultFolder(sources, batchResult);
            var noticeMessage = batchResult.SucceededCount > 0 && !batchResult.WasCancelled && batchResult.FailedCount == 0
                ? $"已从 {sources.Count} 张打包图拆出 {batchResult.SucceededCount} 个单通道灰度贴图。\n{BuildEngineUsageTip()}"
                : null;
            ApplyBatchResult(batchResult, folder, noticeMessage);
            FooterHint = batchResult.WasCancelled
                ? "已停止拆分，已输出的文件已保留。"
                : "拆分完成，可打开输出文件夹查看。";
        }
    }

    /// <summary>
    /// Returns the page to empty inputs while keeping the selected mode, presets and output
    /// options; the file name is re-suggested from the current pack preset.
    /// </summary>
    protected override Task OnResetAsync()
    {
        _inspectCts?.Cancel();
        _previewCts?.Cancel();

        foreach (var slot in PackSlots)
        {
            slot.ClearSource();
        }

        _batchPathSet.Clear();
        Files.Clear();
        ClearPreviewCache();
        PreviewIndex = 0;
        SplitPreviewChannelIndex = 0;
        InspectStatusText = string.Empty;
        PackAutoMatchFeedback = string.Empty;
        _packFileNameCustomized = false;
        ApplyPackPreset(SelectedPackPresetOption.Preset, resetFileNameSuggestion: true);
        UpdateStep1Summary();
        RefreshPlanOnly();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Copies the preset's description, alpha default and per-slot metadata into the four slots.
    /// Setting PackIncludeAlpha triggers OnOptionsChanged when the value differs.
    /// </summary>
    private void ApplyPackPreset(PbrPackPresetKind preset, bool resetFileNameSuggestion)
    {
        var info = PbrChannelProcessor.GetPackPresetInfo(preset);
        PackPresetDescription = info.Description;

        PackIncludeAlpha = info.IncludeAlpha;

        // Bounded by both 4 and the preset's slot count, so a preset with fewer entries leaves the
        // remaining slots as they were.
        for (var i = 0; i < 4 && i < info.Slots.Count; i++)
        {
            PackSlots[i].ApplyPresetMetadata(info.Slots[i]);
        }

        if (resetFileNameSuggestion)
        {
            SuggestPackFileNameIfNeeded(force: true);
        }
    }

    /// <summary>
    /// Suggests a name from the active slots' source paths and the preset, unless the user has
    /// customized the name; force overrides that.
    /// </summary>
    private void SuggestPackFileNameIfNeeded(bool force = false)
    {
        if (_packFileNameCustomized && !force)
        {
            return;
        }

        // Wrapped in try/finally so that the suppression flag is lowered even if the suggestion
        // throws; otherwise later user edits would no longer mark the name as customized.
        _suppressPresetSideEffects = true;
        try
        {
            var sourcePaths = PackSlots.Where(s => s.IsActiveInPreset).Select(s => s.SourcePath);
            PackOutputFileName = PbrChannelProcessor.SuggestPackOutputFileStem(sourcePaths, SelectedPackPresetOption.Preset);
        }
        finally
        {
            _suppressPresetSideEffects = false;
        }
    }

    private void ApplyConvertPreset(PbrConvertPresetKind preset)
    {
        var info = PbrChannelProcessor.GetConvertPresetInfo(preset);
        ConvertPresetDescription = info.Description;
        // Replaces any typed suffix with the preset default whenever the convert preset changes.
        FileNameSuffix = info.DefaultSuffix;
        ConvertMappingLines.Clear();
        foreach (var line in info.MappingLines)
        {
            ConvertMappingLines.Add(line);
        }
    }

    private void ApplySplitPreset(PbrSplitPresetKind preset)
    {
        var info = PbrChannelProcessor.GetSplitPresetInfo(preset);
        SplitPresetDescription = info.Description;

        SplitChannels.Clear();
        foreach (var channel in info.DefaultChannels)
        {
            SplitChannels.Add(new PbrSplitChannelItemViewModel(channel, isSelected: true, OnSplitChannelsChanged));
        }

        foreach (var channel in info.OptionalExtraChannels)
        {
            SplitChannels.Add(new PbrSplitChannelItemViewModel(channel, isSelected: false, OnSplitChannelsChanged));
        }

        // The channel list was rebuilt, so the preview goes back to the first checked channel.
        SplitPreviewChannelIndex = 0;
        OnPropertyChanged(nameof(SplitPreviewLabel));
    }

    private void OnSplitChannelsChanged()
    {
        OnPropertyChanged(nameof(SplitPreviewLabel));
        OnOptionsChanged();
    }

    /// <summary>
    /// ToList returns a new list, so later edits to Files do not change a run or plan already in
    /// progress.
    /// </summary>
    private List<TextureSourceInfo> GetBatchSourceInfos()
    {
        return Files.Select(f => f.Source).ToList();
    }

    /// <summary>
    /// Default output folder for packing: the folder of the first active slot that has a source, or
    /// the current directory when none has one.
    /// </summary>
    private string? GetPackDefaultDirectory()
    {
        var first = PackSlots.FirstOrDefault(s => s.IsActiveInPreset && !string.IsNullOrWhiteSpace(s.SourcePath));
        if (first?.SourcePath is null)
        {
            return Environment.CurrentDirectory;
        }

        return Path.GetDirectoryName(Path.GetFullPath(first.SourcePath)) ?? Environment.CurrentDirectory;
    }

    /// <summary>
    /// Also used for previews and plans, not only execution, so it must not have side effects.
    /// </summary>
    private PbrPackOptions BuildPackOptions()
    {
        var outputDirectory = UsePackCustomOutputDirectory && !string.IsNullOrWhiteSpace(PackCustomOutputDirectory)
            ? PackCustomOutputDirectory.Trim()
            : (GetPackDefaultDirectory() ?? Environment.CurrentDirectory);

        var fileStem = string.IsNullOrWhiteSpace(PackOutputFileName) ? "PBR_Packed" : PackOutputFileName.Trim();
        // Replaces each invalid file-name character with '_': a name "A:B" becomes "A_B" on
        // Windows.
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            fileStem = fileStem.Replace(invalid, '_');
        }

        // TGA and BMP map directly; every other value, including PNG, produces PNG.
        // RefreshPlanOnly repeats this mapping for its label, so the two must stay aligned.
        var targetFormat = SelectedPackTargetFormatOption.Format switch
        {
            TextureTargetFormat.Tga => ImageFileFormat.Tga,
            TextureTargetFormat.Bmp => ImageFileFormat.Bmp,
            _ => ImageFileFormat.Png,
        };

        var outputExtension = ImageFormatHelper.GetDefaultExtension(targetFormat);
        var outputPath = Path.Combine(outputDirectory, fileStem + outputExtension);

        return new PbrPackOptions
        {
            Preset = SelectedPackPresetOption.Preset,
            Red = PackSlots[0].ToConfig(),
            Green = PackSlots[1].ToConfig(),
            Blue = PackSlots[2].ToConfig(),
            Alpha = PackSlots[3].ToConfig(),
            IncludeAlphaChannel = PackIncludeAlpha,
            UnityStandardMirrorRgbMetallic = UnityStandardMirrorRgbMetallic,
            SizeAlignment = SelectedSizeAlignmentOption.Alignment,
            ResampleFilter = ImageResampleFilter.HighQuality,
            TargetFormat = targetFormat,
            TgaUseRle = TgaUseRle,
            Preserve16Bit = Preserve16Bit,
            OutputFilePath = outputPath,
            OverwriteExistingWithBackup = PackOverwriteExisting,
        };
    }

    /// <summary>
    /// Collects the known metadata of all slots, active or not, keyed case-insensitively by path,
    /// so the planner can size the output without reading files again. A path used by two slots
    /// yields one entry.
    /// </summary>
    private PbrPackPlan BuildPackPlan()
    {
        var metadataByFile = new Dictionary<string, ImageMetadata>(StringComparer.OrdinalIgnoreCase);
        foreach (var slot in PackSlots)
        {
            if (!string.IsNullOrWhiteSpace(slot.SourcePath) && slot.Metadata is not null)
            {
                metadataByFile[slot.SourcePath!] = slot.Metadata;
            }
        }

        return PbrChannelProcessor.BuildPackPlan(BuildPackOptions(), metadataByFile);
    }

    /// <summary>
    /// OutputDirectory is passed only for save-as-new with a custom folder, and null otherwise;
    /// overwrite mode ignores the custom folder.
    /// </summary>
    private PbrConvertOptions BuildConvertOptions()
    {
        return new PbrConvertOptions
        {
            Preset = SelectedConvertPresetOption.Preset,
            UnityStandardMirrorRgbMetallic = UnityStandardMirrorRgbMetallic,
            TargetFormat = SelectedBatchTargetFormatOption.Format,
            TgaUseRle = TgaUseRle,
            Preserve16Bit = Preserve16Bit,
            OutputMode = IsOverwriteMode ? ToolOutputMode.OverwriteOriginalWithBackup : ToolOutputMode.SaveAsNewFile,
            OutputDirectory = !IsOverwriteMode && UseCustomOutputDirectory ? CustomOutputDirectory : null,
            FileNameSuffix = FileNameSuffix,
            PreserveFolderStructure = PreserveFolderStructure,
        };
    }

    /// <summary>
    /// Only checked channels are exported; split has no overwrite mode, so only the custom-folder
    /// flag decides OutputDirectory.
    /// </summary>
    private PbrSplitOptions BuildSplitOptions()
    {
        var channels = SplitChannels.Where(c => c.IsSelected).Select(c => c.ToDefinition()).ToList();

        return new PbrSplitOptions
        {
            Preset = SelectedSplitPresetOption.Preset,
            Channels = channels,
            TargetFormat = SelectedBatchTargetFormatOption.Format,
            TgaUseRle = TgaUseRle,
            Preserve16Bit = Preserve16Bit,
            OutputDirectory = UseCustomOutputDirectory ? CustomOutputDirectory : null,
            PreserveFolderStructure = PreserveFolderStructure,
        };
    }

    /// <summary>
    /// Folder to open after a run, in order: the custom folder when save-as-new uses one, then the
    /// folder of the first successful output, then the folder of the first source, else null.
    /// </summary>
    private string? ResolveBatchResultFolder(IReadOnlyList<TextureSourceInfo> sources, ImageBatchResult result)
    {
        if (!IsOverwriteMode && UseCustomOutputDirectory && !string.IsNullOrWhiteSpace(CustomOutputDirectory))
        {
            return CustomOutputDirectory;
        }

        var firstOutput = result.Items.FirstOrDefault(i => i.Status == BatchItemStatus.Succeeded && !string.IsNullOrWhiteSpace(i.OutputPath))?.OutputPath;
        if (!string.IsNullOrWhiteSpace(firstOutput))
        {
            return Path.GetDirectoryName(firstOutput);
        }

        return sources.Count > 0 ? Path.GetDirectoryName(sources[0].FilePath) : null;
    }

    /// <summary>
    /// Raises the computed step-1 properties first, then sets CanAdvanceFromStep1, the summary, the
    /// badge and the footer hint for the current mode. The footer hint for the filled state is
    /// written only while on step 1.
    /// </summary>
    private void UpdateStep1Summary()
    {
        OnPropertyChanged(nameof(HasFiles));
        OnPropertyChanged(nameof(CanEditStep1));
        OnPropertyChanged(nameof(ShowTgaCompressionOption));
        OnPropertyChanged(nameof(Show16BitOption));
        OnPropertyChanged(nameof(PreviewIndexText));
        OnPropertyChanged(nameof(CanSwitchPreviewItem));

        if (IsPackMode)
        {
            // Only slots that are active in the preset and have a file count; a file left in an
            // inactive slot does not enable the next step.
            var activeSlots = PackSlots.Count(s => s.IsActiveInPreset && s.HasFile);
            var has16Bit = PackSlots.Count(s => s.IsActiveInPreset && s.Metadata?.BitsPerChannel > 8);
            CanAdvanceFromStep1 = activeSlots > 0;
            Has16BitFiles = has16Bit > 0;

            if (activeSlots == 0)
            {
                Step1SummaryText = "请至少为 1 个通道选择图片";
                Step1BadgeText = string.Empty;
                FooterHint = "给需要打包的通道选好图片，或直接拖入整组贴图自动匹配。";
                return;
            }

            Step1SummaryText = $"已指定 {activeSlots} 个通道贴图";
            Step1BadgeText = has16Bit > 0 ? $"含 {has16Bit} 张 16 位高精度贴图" : "未选通道将用默认值填充";
            if (IsStep1)
            {
                FooterHint = $"已指定 {activeSlots} 个通道，点「{Step1NextButtonText}」检查各通道效果。";
            }
            return;
        }

        CanAdvanceFromStep1 = Files.Count > 0;
        if (Files.Count == 0)
        {
            Step1SummaryText = string.Empty;
            Step1BadgeText = string.Empty;
            Has16BitFiles = false;
            FooterHint = IsConvertMode
                ? "添加或拖入要转换的 PBR 贴图（ORM / Mask Map / 粗糙度等）即可开始。"
                : "添加或拖入要拆分的打包贴图（ORM / Mask Map / 金属光滑度）即可开始。";
            return;
        }

        // Total source size across all listed files, shown in the summary in readable units.
        var total = Files.Sum(f => f.Source.Metadata.FileSizeBytes);
        var sixteenBit = Files.Count(f => f.Source.Metadata.BitsPerChannel > 8);
        Step1SummaryText = $"已选 {Files.Count} 张贴图，共 {ByteSize.Format(total)}";
        Has16BitFiles = sixteenBit > 0;
        Step1BadgeText = sixteenBit > 0 ? $"含 {sixteenBit} 张 16 位高精度贴图" : "全部为 8 位通道";
        if (IsStep1)
        {
            FooterHint = $"已选 {Files.Count} 张贴图，点「{Step1NextButtonText}」查看效果并执行。";
        }
    }

    /// <summary>
    /// Recomputes the step-2 plan text, warnings, the engine tip and CanAdvanceFromStep2 for the
    /// current mode without rendering a preview. Each branch resets the warning flags it does not
    /// use, so stale warnings from another mode do not stay visible.
    /// </summary>
    private void RefreshPlanOnly()
    {
        if (IsPackMode)
        {
            var plan = BuildPackPlan();
            HasPackSizeMismatch = plan.HasSizeMismatch;
            // Step 2 can advance in pack mode only with at least one active, filled slot.
            CanAdvanceFromStep2 = plan.ActiveSlotCount > 0;

            var info = PbrChannelProcessor.GetPackPresetInfo(SelectedPackPresetOption.Preset);
            PlanHeadline = info.ShortTitle;
            if (plan.ActiveSlotCount == 0)
            {
                PlanDetailText = "请返回第 1 步至少为 1 个通道选择贴图。";
                HasFormatWarning = false;
                HasSourceAlphaWarning = false;
                Has16BitNote = false;
                return;
            }

            // Example detail line: "输出 2048×2048 · PNG label · 保留 16 位精度 · 含透明通道", joined with " ·
            // ".
            var details = new List<string>
            {
                $"输出 {plan.TargetWidth}×{plan.TargetHeight}",
                ImageFormatHelper.GetDisplayName(SelectedPackTargetFormatOption.Format == TextureTargetFormat.Tga
                    ? ImageFileFormat.Tga
                    : SelectedPackTargetFormatOption.Format == TextureTargetFormat.Bmp
                        ? ImageFileFormat.Bmp
                        : ImageFileFormat.Png),
                plan.WillPreserve16Bit ? "保留 16 位精度" : "8 位输出",
                plan.HasAlphaChannel ? "含透明通道" : "无透明通道（省体积）",
            };
            if (plan.HasSizeMismatch)
            {
                details.Add("各通道分辨率已自动对齐");
            }

            PlanDetailText = string.Join(" · ", details);
            // Warns when the plan reports that alpha is wanted but the chosen format cannot store
            // it.
            HasFormatWarning = plan.AlphaFormatWarning;
            FormatWarningText = plan.AlphaFormatWarning ? "当前输出格式不支持透明通道（光滑度会丢失），建议改回 PNG 或 TGA。" : string.Empty;
            HasSourceAlphaWarning = false;
            Has16BitNote = plan.WillDowngrade16Bit;
            Downgrade16BitNoteText = plan.WillDowngrade16Bit ? "源图含 16 位通道，当前格式仅支持 8 位输出（只有 PNG 支持保留 16 位）。" : string.Empty;
            EngineUsageTip = BuildEngineUsageTip();
            if (IsStep2)
            {
                UpdateStep2FooterHint();
            }
            return;
        }

        if (IsConvertMode)
        {
            HasPackSizeMismatch = false;
            var info = PbrChannelProcessor.GetConvertPresetInfo(SelectedConvertPresetOption.Preset);
            PlanHeadline = info.Title;
            if (Files.Count == 0)
            {
                CanAdvanceFromStep2 = false;
                PlanDetailText = string.Empty;
                HasFormatWarning = false;
                HasSourceAlphaWarning = false;
                Has16BitNote = false;
                EngineUsageTip = string.Empty;
                return;
            }

            CanAdvanceFromStep2 = true;
            // The plan is built from the same options that execution uses, so its counts match
            // what a run would do.
            var plan = PbrChannelProcessor.BuildConvertPlan(GetBatchSourceInfos(), BuildConvertOptions());
            var details = new List<string> { $"共 {plan.TotalCount} 张贴图" };
            if (plan.SixteenBitPreservedCount > 0)
            {
                details.Add($"保留 {plan.SixteenBitPreservedCount} 张 16 位精度");
            }
            if (IsOverwriteMode)
            {
                details.Add("覆盖原图（写前自动备份）");
            }
            else if (UseCustomOutputDirectory)
            {
                details.Add("另存到指定文件夹");
            }
            else
            {
                // A blank suffix falls back to the preset default for display only;
                // BuildConvertOptions passes the raw suffix through.
                details.Add("另存为 *" + (string.IsNullOrWhiteSpace(FileNameSuffix) ? info.DefaultSuffix : FileNameSuffix.Trim()));
            }
            PlanDetailText = string.Join(" · ", details);
            HasFormatWarning = plan.TargetDropsAlphaCount > 0;
            FormatWarningText = plan.TargetDropsAlphaCount > 0
                ? $"有 {plan.TargetDropsAlphaCount} 张目标格式不支持透明通道，光滑度（A 通道）将会丢失；建议改为 PNG 或 TGA。"
                : string.Empty;
            HasSourceAlphaWarning = plan.MissingAlphaCount > 0;
            SourceAlphaWarningText = plan.MissingAlphaCount > 0
                ? $"有 {plan.MissingAlphaCount} 张原图不含透明通道，光滑度（A 通道）将默认填全白（表面会偏亮反光）。"
                : string.Empty;
            Has16BitNote = plan.Downgrade16BitCount > 0;
            Downgrade16BitNoteText = plan.Downgrade16BitCount > 0
                ? $"其中 {plan.Downgrade16BitCount} 张 16 位贴图将按 8 位输出（只有 PNG 支持保留 16 位）。"
                : string.Empty;
            EngineUsageTip = BuildEngineUsageTip();
            if (IsStep2)
            {
                UpdateStep2FooterHint();
            }
            return;
        }

        HasPackSizeMismatch = false;
        var splitInfo = PbrChannelProcessor.GetSplitPresetInfo(SelectedSplitPresetOption.Preset);
        PlanHeadline = splitInfo.Title;
        var selected = SplitChannels.Where(c => c.IsSelected).ToList();
        // Split can advance only with at least one file and one checked channel; the detail text
        // explains the missing channel case.
        CanAdvanceFromStep2 = Files.Count > 0 && selected.Count > 0;

        if (Files.Count == 0)
        {
            PlanDetailText = string.Empty;
            HasFormatWarning = false;
            HasSourceAlphaWarning = false;
            Has16BitNote = false;
            EngineUsageTip = string.Empty;
            return;
        }

        var splitPlan = PbrChannelProcessor.BuildSplitPlan(GetBatchSourceInfos(), BuildSplitOptions());
        // Example: 3 packed images and 2 checked channels read "3 张打包图 × 2 个通道 = 将输出 N 张灰度图",
        // where N is the plan's TotalOutputCount.
        PlanDetailText = selected.Count == 0
            ? "请至少勾选 1 个要拆出的通道"
            : $"{splitPlan.SourceCount} 张打包图 × {selected.Count} 个通道 = 将输出 {splitPlan.TotalOutputCount} 张灰度图";
        HasFormatWarning = false;
        HasSourceAlphaWarning = splitPlan.MissingAlphaCount > 0;
        SourceAlphaWarningText = splitPlan.MissingAlphaCount > 0
            ? $"有 {splitPlan.MissingAlphaCount} 张源图不含透明通道，拆出的 A 通道将为全白。"
            : string.Empty;
        Has16BitNote = splitPlan.Downgrade16BitCount > 0;
        Downgrade16BitNoteText = splitPlan.Downgrade16BitCount > 0
            ? $"其中 {splitPlan.Downgrade16BitCount} 张 16 位源图将转为 8 位输出（仅 PNG 保留 16 位）。"
            : string.Empty;
        EngineUsageTip = BuildEngineUsageTip();
        if (IsStep2)
        {
            UpdateStep2FooterHint();
        }
    }

    /// <summary>
    /// Engine import hint chosen by mode and preset; it is shown on step 2 and appended to the
    /// success notice after a run.
    /// </summary>
    private string BuildEngineUsageTip()
    {
        if (IsPackMode)
        {
            return SelectedPackPresetOption.Preset switch
            {
                PbrPackPresetKind.UeOrm => "放进虚幻引擎 (UE) 怎么用：双击贴图取消勾选「sRGB」；在材质蓝图里把 R 连 Ambient Occlusion、G 连 Roughness、B 连 Metallic。",
                PbrPackPresetKind.UnityHdrpMaskMap => "放进 Unity HDRP 怎么用：在贴图导入设置里取消勾选「sRGB (Color Texture)」点 Apply，然后直接拖进材质的 Mask Map 槽。",
                PbrPackPresetKind.UnityStandardMetallic => "放进 Unity 标准 / URP 怎么用：在贴图导入设置里取消勾选「sRGB (Color Texture)」点 Apply，直接拖进材质的 Metallic 槽即可（光滑度会自动从透明层读取）。",
                _ => "放进引擎使用时，这类功能数据图记得在贴图设置里取消勾选「sRGB」，以免反光和金属度偏亮或发灰。"
            };
        }

        if (IsConvertMode)
        {
            return SelectedConvertPresetOption.Preset switch
            {
                PbrConvertPresetKind.UeOrmToUnityHdrpMask or PbrConvertPresetKind.UnityStandardToHdrpMask => "放进 Unity HDRP 怎么用：导入后取消勾选贴图的「sRGB (Color Texture)」，直接拖进材质球的 Mask Map 槽。",
                PbrConvertPresetKind.UeOrmToUnityStandard or PbrConvertPresetKind.UnityHdrpMaskToStandard => "放进 Unity 标准 / URP 怎么用：导入后取消勾选贴图的「sRGB (Color Texture)」，拖进 Metallic 槽；如果你还需要 AO 阴影，记得把原图或拆出的 AO 图另行拖进 Occlusion 槽。",
                PbrConvertPresetKind.UnityHdrpMaskToUeOrm or PbrConvertPresetKind.UnityStandardToUeOrm => "放进虚幻引擎 (UE) 怎么用：双击贴图取消勾选「sRGB」；在材质节点里把 R 连 Ambient Occlusion、G 连 Roughness、B 连 Metallic。",
                _ => "互转后的贴图放到目标引擎对应材质槽即可，记得在贴图属性里取消勾选「sRGB」。"
            };
        }

        return "拆出的每张黑白图都能单独拖进材质球对应的 Roughness / Smoothness / Metallic / AO 槽（导入引擎后记得取消勾选「sRGB」）。";
    }

    private void UpdateStep2FooterHint()
    {
        if (IsPackMode)
        {
            FooterHint = PackOverwriteExisting
                ? "如果目标文件已存在，覆盖前会自动备份。"
                : "可通过预览区右上角的 R / G / B / A 按钮逐个确认通道。";
            return;
        }

        if (IsConvertMode)
        {
            FooterHint = IsOverwriteMode
                ? "覆盖原图前会自动备份，转换后可一键还原。"
                : "默认另存为新文件，原贴图保持不动。";
            return;
        }

        FooterHint = "拆分将输出为独立的灰度通道图，原打包图保持不动。";
    }

    /// <summary>
    /// Starts a new preview render and cancels the previous one through _previewCts. Options, view
    /// mode and source are read now, so the render works on this snapshot. The returned task is
    /// discarded; each render method catches its own exceptions.
    /// </summary>
    private void SchedulePreviewRender(bool immediate = false)
    {
        if (IsPackMode)
        {
            var cts = new CancellationTokenSource();
            Interlocked.Exchange(ref _previewCts, cts)?.Cancel();
            var options = BuildPackOptions();
            var viewMode = PreviewViewMode;
            _ = RenderPackPreviewCoreAsync(options, viewMode, immediate, cts);
            return;
        }

        // With no files there is nothing to preview: cancel the running render and blank the
        // preview.
        if (Files.Count == 0)
        {
            _previewCts?.Cancel();
            ClearPreviewCache();
            return;
        }

        var cts2 = new CancellationTokenSource();
        Interlocked.Exchange(ref _previewCts, cts2)?.Cancel();
        var index = Math.Clamp(PreviewIndex, 0, Files.Count - 1);
        var source = Files[index].Source;

        if (IsConvertMode)
        {
            _ = RenderConvertPreviewCoreAsync(source, BuildConvertOptions(), PreviewViewMode, immediate, cts2);
            return;
        }

        // With no checked channel, null is passed and the split render shows a prompt instead of
        // an image.
        var selected = SplitChannels.Where(c => c.IsSelected).ToList();
        PbrSplitChannelOutput? channel =
            selected.Count == 0 ? null : selected[Math.Clamp(SplitPreviewChannelIndex, 0, selected.Count - 1)].ToDefinition();
        _ = RenderSplitPreviewCoreAsync(source, channel, immediate, cts2);
    }

    /// <summary>
    /// Takes ownership of cts and disposes it at the end. Non-immediate calls wait 140 ms first, so
    /// a burst of option changes cancels earlier renders during the wait and only the last one
    /// composes.
    /// </summary>
    private async Task RenderPackPreviewCoreAsync(PbrPackOptions options, PbrPreviewViewMode viewMode, bool immediate, CancellationTokenSource cts)
    {
        using (cts)
        {
            var ct = cts.Token;
            var activeSlots = PackSlots.Where(s => s.IsActiveInPreset && s.HasFile).ToList();
            // Nothing to compose: blank the preview and release the field if this render still
            // owns it, without touching IsRenderingPreview.
            if (activeSlots.Count == 0)
            {
                ClearPreviewCache();
                Interlocked.CompareExchange(ref _previewCts, null, cts);
                return;
            }

            IsRenderingPreview = true;

            try
            {
                if (!immediate)
                {
                    await Task.Delay(140, ct);
                }

                var signature = BuildPackSignature(options);
                ImageBuffer composed;
                // Reuses the cached composition when the options signature matches and
                // OnOptionsChanged has not cleared it; target format, RLE and 16-bit settings are
                // not in the key because they do not change this preview.
                if (string.Equals(_cachedPackSignature, signature, StringComparison.Ordinal) && _cachedPackComposed is not null)
                {
                    composed = _cachedPackComposed;
                }
                else
                {
                    // Composed at 1024, which RenderPackPreview receives as its size argument; the
                    // cancellation check afterwards keeps a result from a cancelled render out of
                    // the cache.
                    composed = await Task.Run(() => PbrChannelProcessor.RenderPackPreview(_images, options, 1024, ct), ct);
                    ct.ThrowIfCancellationRequested();
                    _cachedPackComposed = composed;
                    _cachedPackSignature = signature;
                }

                // The "original" side shows the first active slot's source, loaded through the
                // same one-entry cache the batch modes use.
                var origBase = await LoadCachedBatchSourcePreviewAsync(activeSlots[0].SourcePath!, ct);
                var origView = await Task.Run(() => PbrChannelProcessor.RenderPreviewView(origBase, viewMode), ct);
                var view = await Task.Run(() => PbrChannelProcessor.RenderPreviewView(composed, viewMode), ct);

                ct.ThrowIfCancellationRequested();
                PreviewOriginalBitmap = origView.ToBitmapSource();
                PreviewProcessedBitmap = view.ToBitmapSource();

                var packInfo = PbrChannelProcessor.GetPackPresetInfo(options.Preset);
                var viewLabel = viewMode switch
                {
                    PbrPreviewViewMode.OpaqueRgb => "RGB 合成预览（不透明）",
                    PbrPreviewViewMode.FullRgba => "完整 RGBA（含透明）",
                    PbrPreviewViewMode.ChannelR => "R 通道：" + PackSlots[0].RoleTitle,
                    PbrPreviewViewMode.ChannelG => "G 通道：" + PackSlots[1].RoleTitle,
                    PbrPreviewViewMode.ChannelB => "B 通道：" + PackSlots[2].RoleTitle,
                    _ => "A 通道：" + PackSlots[3].RoleTitle,
                };
                // The size shown is the composed preview's, which can differ from the final output
                // size reported by the plan.
                PreviewCaption = $"{packInfo.ShortTitle} · {composed.Width}×{composed.Height} · {viewLabel}";
            }
            catch (OperationCanceledException)
            {
                // ignored
            }
            catch (Exception ex)
            {
                PreviewCaption = "预览生成失败：" + ex.Message;
            }
            finally
            {
                // Only the render that is still current clears the busy flag; a superseded render
                // finishing late must not hide the spinner of the newer one.
                if (Interlocked.CompareExchange(ref _previewCts, null, cts) == cts)
                {
                    IsRenderingPreview = false;
                }
            }
        }
    }

    /// <summary>
    /// Same ownership and debounce pattern as the pack render, with a 120 ms wait. It converts the
    /// cached downscaled source rather than the full file, and the caption shows the source's full
    /// dimensions from its metadata.
    /// </summary>
    private async Task RenderConvertPreviewCoreAsync(TextureSourceInfo source, PbrConvertOptions options, PbrPreviewViewMode viewMode, bool immediate, CancellationTokenSource cts)
    {
        using (cts)
        {
            var ct = cts.Token;
            IsRenderingPreview = true;

            try
            {
                if (!immediate)
                {
                    await Task.Delay(120, ct);
                }

                var previewBase = await LoadCachedBatchSourcePreviewAsync(source.FilePath, ct);
                var converted = await Task.Run(() => PbrChannelProcessor.ConvertBuffer(previewBase, options), ct);

                var origView = await Task.Run(() => PbrChannelProcessor.RenderPreviewView(previewBase, viewMode), ct);
                var view = await Task.Run(() => PbrChannelProcessor.RenderPreviewView(converted, viewMode), ct);
                ct.ThrowIfCancellationRequested();

                PreviewOriginalBitmap = origView.ToBitmapSource();
                PreviewProcessedBitmap = view.ToBitmapSource();

                var info = PbrChannelProcessor.GetConvertPresetInfo(options.Preset);
                var viewLabel = GetViewModeShortLabel(viewMode);
                PreviewCaption = $"{Path.GetFileName(source.FilePath)} · {source.Metadata.Width}×{source.Metadata.Height} · {info.ChannelLegend} · 当前查看：{viewLabel}";
            }
            catch (OperationCanceledException)
            {
                // ignored
            }
            catch (Exception ex)
            {
                PreviewCaption = "预览生成失败：" + ex.Message;
            }
            finally
            {
                if (Interlocked.CompareExchange(ref _previewCts, null, cts) == cts)
                {
                    IsRenderingPreview = false;
                }
            }
        }
    }

    /// <summary>
    /// Renders one extracted channel of the current file beside the source shown as opaque RGB; the
    /// view-mode buttons do not affect this preview.
    /// </summary>
    private async Task RenderSplitPreviewCoreAsync(TextureSourceInfo source, PbrSplitChannelOutput? channel, bool immediate, CancellationTokenSource cts)
    {
        using (cts)
        {
            var ct = cts.Token;
            if (channel is null)
            {
                // Also releases the field if still owned, as the pack render does for its empty
                // case, so a later CompareExchange sees no stale owner.
                PreviewOriginalBitmap = null;
                PreviewProcessedBitmap = null;
                PreviewCaption = "请在左侧至少勾选 1 个要拆出的通道。";
                Interlocked.CompareExchange(ref _previewCts, null, cts);
                return;
            }

            IsRenderingPreview = true;

            try
            {
                if (!immediate)
                {
                    await Task.Delay(120, ct);
                }

                var previewBase = await LoadCachedBatchSourcePreviewAsync(source.FilePath, ct);
                // The preview split stays 8-bit.
                var splitGray = await Task.Run(() => PbrChannelProcessor.SplitChannelBuffer(previewBase, channel, preserve16Bit: false), ct);

                var origView = await Task.Run(() => PbrChannelProcessor.RenderPreviewView(previewBase, PbrPreviewViewMode.OpaqueRgb), ct);
                ct.ThrowIfCancellationRequested();

                PreviewOriginalBitmap = origView.ToBitmapSource();
                PreviewProcessedBitmap = splitGray.ToBitmapSource();
                PreviewCaption = $"{Path.GetFileName(source.FilePath)} · 拆出：{channel.DisplayName}（后缀 {channel.Suffix}）";
            }
            catch (OperationCanceledException)
            {
                // ignored
            }
            catch (Exception ex)
            {
                PreviewCaption = "预览生成失败：" + ex.Message;
            }
            finally
            {
                if (Interlocked.CompareExchange(ref _previewCts, null, cts) == cts)
                {
                    IsRenderingPreview = false;
                }
            }
        }
    }

    /// <summary>
    /// One-entry cache: a hit needs the same path (ignoring case) and a loaded buffer. On a miss
    /// the file is loaded at 1024, and a cancellation after loading throws before the cache is
    /// written, so a cancelled load never replaces the entry.
    /// </summary>
    private async Task<ImageBuffer> LoadCachedBatchSourcePreviewAsync(string filePath, CancellationToken ct)
    {
        if (string.Equals(_cachedConvertSourcePath, filePath, StringComparison.OrdinalIgnoreCase) && _cachedConvertBase is not null)
        {
            return _cachedConvertBase;
        }

        var buffer = await _images.LoadPreviewAsync(filePath, 1024, ct);
        ct.ThrowIfCancellationRequested();
        _cachedConvertSourcePath = filePath;
        _cachedConvertBase = buffer;
        return buffer;
    }

    /// <summary>
    /// Cache key for the composed pack preview, made of the preset, alpha flag, mirror flag,
    /// alignment and each slot's source, channel, inversion and default value. Any option that
    /// changes the composed image must be added here, or a stale image will be reused.
    /// </summary>
    private static string BuildPackSignature(PbrPackOptions o)
    {
        return string.Join("|",
            o.Preset,
            o.IncludeAlphaChannel,
            o.UnityStandardMirrorRgbMetallic,
            o.SizeAlignment,
            SlotSig(o.Red),
            SlotSig(o.Green),
            SlotSig(o.Blue),
            SlotSig(o.Alpha));
    }

    private static string SlotSig(PbrChannelSlotConfig s)
    {
        // Default value formatted with two decimals, so 0.5 and 0.50 produce the same key.
        return $"{s.SourcePath}:{s.SourceChannel}:{s.Invert}:{s.DefaultValue:F2}";
    }

    private static string GetViewModeShortLabel(PbrPreviewViewMode mode) => mode switch
    {
        PbrPreviewViewMode.OpaqueRgb => "RGB 合成",
        PbrPreviewViewMode.FullRgba => "完整 RGBA",
        PbrPreviewViewMode.ChannelR => "R 通道",
        PbrPreviewViewMode.ChannelG => "G 通道",
        PbrPreviewViewMode.ChannelB => "B 通道",
        _ => "A 通道",
    };

    /// <summary>
    /// Drops both preview caches and blanks the visible preview. It is needed whenever the cached
    /// buffers might no longer belong to the current mode or file list.
    /// </summary>
    private void ClearPreviewCache()
    {
        _cachedConvertSourcePath = null;
        _cachedConvertBase = null;
        _cachedPackComposed = null;
        _cachedPackSignature = null;

        PreviewOriginalBitmap = null;
        PreviewProcessedBitmap = null;
        PreviewCaption = string.Empty;
        ShowOriginalPreview = false;
    }
}
