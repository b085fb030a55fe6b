/*
 * Holds the per-channel view models of a PBR channel packing page and its channel split list. Each
 * PbrPackSlotViewModel stands for one output channel. It keeps a source file, a metadata summary
 * and a fill default for when no file is chosen. It reports user-visible edits through the
 * onChanged callback its owner supplies, and hands file picking and dropping back to owner
 * callbacks that receive the slot itself. ToConfig snapshots a slot for packing.
 * PbrSplitChannelItemViewModel wraps a PbrSplitChannelOutput, tracks selection and suffix edits,
 * and rebuilds a definition on demand.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroLio.Core.Imaging;

namespace BraroLio.App.ViewModels.Pages;

public sealed partial class PbrPackSlotViewModel : ObservableObject
{
    private readonly Action _onChanged;
    private readonly Func<PbrPackSlotViewModel, Task> _onPickFile;
    private readonly Func<PbrPackSlotViewModel, string[], Task> _onDropFile;

    [ObservableProperty]
    private string _roleTitle = string.Empty;

    [ObservableProperty]
    private string _roleHint = string.Empty;

    [ObservableProperty]
    private PbrChannelRole _expectedRole;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowChannelContent))]
    private bool _isActiveInPreset = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFile))]
    [NotifyPropertyChangedFor(nameof(HasNoFile))]
    private string? _sourcePath;

    [ObservableProperty]
    private string _fileName = string.Empty;

    [ObservableProperty]
    private string _metadataText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAutoMatchNote))]
    private string _autoMatchNote = string.Empty;

    [ObservableProperty]
    private PbrSourceChannelOptionItem _selectedSourceChannelOption;

    [ObservableProperty]
    private bool _invert;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDefaultZero))]
    [NotifyPropertyChangedFor(nameof(IsDefaultHalf))]
    [NotifyPropertyChangedFor(nameof(IsDefaultOne))]
    [NotifyPropertyChangedFor(nameof(DefaultValueLabel))]
    private float _defaultValue;

    public PbrPackSlotViewModel(
        int channelIndex,
        IReadOnlyList<PbrSourceChannelOptionItem> sourceChannelOptions,
        Action onChanged,
        Func<PbrPackSlotViewModel, Task> onPickFile,
        Func<PbrPackSlotViewModel, string[], Task> onDropFile)
    {
        ChannelIndex = channelIndex;
        // Indexes 0, 1 and 2 map to R, G and B; any other value, including a negative one, yields
        // "A".
        ChannelTag = channelIndex switch { 0 => "R", 1 => "G", 2 => "B", _ => "A" };
        SourceChannelOptions = sourceChannelOptions;
        // The backing field is set directly because setting the property would run
        // OnSelectedSourceChannelOptionChanged, which calls _onChanged before it is assigned on
        // the next line. An empty options list throws here.
        _selectedSourceChannelOption = sourceChannelOptions[0];
        _onChanged = onChanged;
        _onPickFile = onPickFile;
        _onDropFile = onDropFile;
    }

    public int ChannelIndex { get; }
    public string ChannelTag { get; }
    public IReadOnlyList<PbrSourceChannelOptionItem> SourceChannelOptions { get; }

    public bool HasFile => !string.IsNullOrWhiteSpace(SourcePath);
    public bool HasNoFile => !HasFile;
    public bool HasAutoMatchNote => !string.IsNullOrWhiteSpace(AutoMatchNote);
    public bool ShowChannelContent => IsActiveInPreset;
    /// <summary>
    /// These three bands split the range, and DefaultValueLabel uses the same bands: 0.2 counts as
    /// zero, 0.25 and 0.75 as half, and 0.76 as one.
    /// </summary>
    public bool IsDefaultZero => DefaultValue < 0.25f;
    public bool IsDefaultHalf => DefaultValue >= 0.25f && DefaultValue <= 0.75f;
    public bool IsDefaultOne => DefaultValue > 0.75f;

    public string DefaultValueLabel => DefaultValue switch
    {
        < 0.25f => "未选图 · 填充 0（全黑）",
        <= 0.75f => "未选图 · 填充 0.5（中性灰）",
        _ => "未选图 · 填充 1.0（全白）"
    };

    public ImageMetadata? Metadata { get; private set; }

    public void ApplyPresetMetadata(PbrSlotPresetMetadata meta)
    {
        RoleTitle = meta.RoleTitle;
        RoleHint = meta.Hint;
        ExpectedRole = meta.ExpectedRole;
        IsActiveInPreset = meta.IsActive;
        // The fill value only matters while no file is loaded, so a preset leaves the default of a
        // slot with a file untouched.
        if (!HasFile)
        {
            DefaultValue = meta.DefaultValue;
        }
    }

    public void SetSource(
        string filePath,
        ImageMetadata metadata,
        bool invert = false,
        string? note = null)
    {
        SourcePath = filePath;
        Metadata = metadata;
        FileName = Path.GetFileName(filePath);
        // For example, a 2048×2048 image at 16 bits per channel reads "2048×2048 · <format> ·
        // 16位", while 8-bit images omit the bit depth.
        MetadataText =
            $"{metadata.Width}×{metadata.Height} · {ImageFormatHelper.GetDisplayName(metadata.Format)}" +
            (metadata.BitsPerChannel > 8 ? $" · {metadata.BitsPerChannel}位" : string.Empty);
        // SetSource calls _onChanged only indirectly, through the Invert hook, and only when the
        // value actually changes.
        Invert = invert;
        AutoMatchNote = note ?? string.Empty;
        OnPropertyChanged(nameof(HasFile));
        OnPropertyChanged(nameof(HasNoFile));
    }

    public void ClearSource()
    {
        SourcePath = null;
        Metadata = null;
        FileName = string.Empty;
        MetadataText = string.Empty;
        AutoMatchNote = string.Empty;
        Invert = false;
        // Resetting the option and Invert may each fire _onChanged through their change hooks.
        SelectedSourceChannelOption = SourceChannelOptions[0];
        OnPropertyChanged(nameof(HasFile));
        OnPropertyChanged(nameof(HasNoFile));
    }

    public PbrChannelSlotConfig ToConfig()
    {
        return new PbrChannelSlotConfig
        {
            SourcePath = SourcePath,
            SourceChannel = SelectedSourceChannelOption.Kind,
            Invert = Invert,
            DefaultValue = DefaultValue
        };
    }

    [RelayCommand]
    private Task PickFileAsync() => _onPickFile(this);

    [RelayCommand]
    private Task DropFileAsync(string[]? paths)
    {
        // A null or empty drop completes immediately without calling the owner.
        return paths is { Length: > 0 }
            ? _onDropFile(this, paths)
            : Task.CompletedTask;
    }

    [RelayCommand]
    private void ClearFile()
    {
        ClearSource();
        // Clearing the path has no change hook, so this call makes sure the owner hears of the
        // change even when Invert and the channel option were already at their reset values.
        _onChanged();
    }

    [RelayCommand]
    private void SetDefaultValue(string? valueStr)
    {
        // Invariant culture makes "0.5" parse the same under any locale. Unparsable input is
        // ignored, and out-of-range values are clamped, so "1.5" becomes 1.
        if (float.TryParse(valueStr, CultureInfo.InvariantCulture, out var val))
        {
            DefaultValue = Math.Clamp(val, 0f, 1f);
        }
    }

    /// <summary>
    /// The toolkit raises these hooks only when the new value differs from the old one.
    /// </summary>
    partial void OnSelectedSourceChannelOptionChanged(PbrSourceChannelOptionItem value) => _onChanged();

    partial void OnInvertChanged(bool value) => _onChanged();

    partial void OnDefaultValueChanged(float value) => _onChanged();
}

public sealed partial class PbrSplitChannelItemViewModel : ObservableObject
{
    private readonly Action _onChanged;

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private string _suffix;

    public PbrSplitChannelItemViewModel(PbrSplitChannelOutput def, bool isSelected, Action onChanged)
    {
        SourceChannel = def.SourceChannel;
        DisplayName = def.DisplayName;
        // Fields are set directly so that the change hooks do not call _onChanged before it is
        // assigned.
        _suffix = def.Suffix;
        Invert = def.Invert;
        _isSelected = isSelected;
        _onChanged = onChanged;
    }

    public int SourceChannel { get; }
    public string DisplayName { get; }
    public bool Invert { get; }

    public string ChannelBadge => SourceChannel switch { 0 => "R", 1 => "G", 2 => "B", _ => "A" };

    /// <summary>
    /// A blank suffix falls back to "_ch" plus the channel index, so channel 2 gives "_ch2";
    /// otherwise the suffix is trimmed.
    /// </summary>
    public PbrSplitChannelOutput ToDefinition() =>
        new(SourceChannel, string.IsNullOrWhiteSpace(Suffix) ? $"_ch{SourceChannel}" : Suffix.Trim(), Invert, DisplayName);

    partial void OnIsSelectedChanged(bool value) => _onChanged();

    partial void OnSuffixChanged(string value) => _onChanged();
}
