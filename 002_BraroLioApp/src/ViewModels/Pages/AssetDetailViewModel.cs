/*
 * Backs a detail page for one library asset: it mirrors the library's selected item into editable
 * fields, steps to neighbouring assets, and writes classification edits back through the library.
 * SyncFromLibrary copies the item's card and extras into the Edit* properties while _isSyncing is
 * set, so the change hooks that auto-save asset type, software type and render pipeline ignore
 * values loaded from the item. Title and version edits are saved by explicit commands, or flushed
 * before leaving the page or moving to another asset. Saves go through PersistClassificationAsync,
 * which works out the changed keys, calls the library, shows a three-second confirmation and
 * resyncs.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroLio.App.Services;
using BraroLio.Core.Projects;
using Wpf.Ui.Abstractions.Controls;

namespace BraroLio.App.ViewModels.Pages;

public sealed partial class AssetDetailViewModel : ObservableObject, INavigationAware
{
    private readonly IDialogService _dialogs;
    /// <summary>
    /// Clears the save confirmation three seconds after it is started; the Tick handler stops the
    /// timer, so each Start produces a single Tick.
    /// </summary>
    private readonly DispatcherTimer _feedbackTimer;

    public AssetDetailViewModel(AssetLibraryViewModel library, IDialogService dialogs)
    {
        Library = library;
        _dialogs = dialogs;
        _feedbackTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _feedbackTimer.Tick += (_, _) =>
        {
            _feedbackTimer.Stop();
            SaveFeedbackText = "";
        };
        // Keeps the page in step with the library: an update to the shown item reloads the fields,
        // and removal of the shown item returns to the library view.
        Library.AssetUpdated += OnLibraryAssetUpdated;
        Library.AssetRemoved += OnLibraryAssetRemoved;
    }

    public AssetLibraryViewModel Library { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasItem))]
    [NotifyPropertyChangedFor(nameof(HasNoItem))]
    private AssetItemViewModel? _item;

    public bool HasItem => Item is not null;
    public bool HasNoItem => Item is null;

    [ObservableProperty] private bool _canGoPrev;
    [ObservableProperty] private bool _canGoNext;

    public ObservableCollection<string> AssetTypeOptions { get; } = new();

    public static IReadOnlyList<StatusOption> BaseSoftwareTypeOptions { get; } = new[]
    {
        new StatusOption("Unity", "Unity"),
        new StatusOption("UnrealEngine", "UE (Unreal Engine)"),
        new StatusOption("ThreeD", "通用 3D 模型"),
        new StatusOption("Texture", "通用贴图"),
        new StatusOption("Other", "暂不区分 / 其他"),
    };

    public ObservableCollection<StatusOption> SoftwareTypeOptions { get; } = new();

    /// <summary>
    /// The last entry is the fallback type; RebuildAssetTypeOptions inserts custom types just
    /// before it.
    /// </summary>
    private static readonly string[] DefaultAssetTypes =
    [
        "场景环境", "角色模型", "模型资源", "材质贴图", "特效包", "动作库",
        "UI资源", "音效音频", "功能插件", "编辑器工具", "游戏模板", "不确定"
    ];

    /// <summary>
    /// The empty value stands for an unknown pipeline; the pipeline is only used when the software
    /// type is Unity.
    /// </summary>
    public static IReadOnlyList<StatusOption> PipelineOptions { get; } = new[]
    {
        new StatusOption("", "不确定 / 未知"),
        new StatusOption("builtin", "Built-in（内置管线）"),
        new StatusOption("urp", "URP（通用渲染管线）"),
        new StatusOption("hdrp", "HDRP（高清渲染管线）"),
        new StatusOption("multi", "多管线（包内含多个版本）"),
    };

    /// <summary>
    /// True while SyncFromLibrary assigns the edit fields, so the OnEdit*Changed hooks do not save
    /// values that came from the item itself.
    /// </summary>
    private bool _isSyncing;
    [ObservableProperty] private string _editTitle = "";
    [ObservableProperty] private string _editAssetType = "不确定";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsUnitySoftware))]
    [NotifyPropertyChangedFor(nameof(IsEngineSoftware))]
    private string _editSoftwareType = "Other";
    [ObservableProperty] private string _editSoftwareVersion = "";
    [ObservableProperty] private string _editRenderPipeline = "";
    [ObservableProperty] private string _positionText = "";
    [ObservableProperty] private string _saveFeedbackText = "";

    public bool IsUnitySoftware => string.Equals(EditSoftwareType, "Unity", StringComparison.Ordinal);
    public bool IsEngineSoftware => EditSoftwareType is "Unity" or "UnrealEngine";

    public Task OnNavigatedToAsync()
    {
        SyncFromLibrary();
        return Task.CompletedTask;
    }

    public async Task OnNavigatedFromAsync()
    {
        await FlushPendingTextEditsAsync();
    }

    public void SyncFromLibrary()
    {
        var selected = Library.Selected;
        Item = selected;
        // Runs before the null check, so an empty selection also clears the position text and
        // disables both navigation buttons.
        UpdatePositionState();

        if (selected is null)
        {
            _feedbackTimer.Stop();
            SaveFeedbackText = "";
            return;
        }

        // The flag is cleared in finally so a failure while loading cannot leave auto-save
        // disabled.
        _isSyncing = true;
        try
        {
            // Options are rebuilt before the Edit values are set, so a stored custom type is
            // already in the list and the Contains checks below keep it instead of falling back.
            RebuildAssetTypeOptions(selected.Card.AssetType);
            RebuildSoftwareTypeOptions(selected.Card.SoftwareType);
            EditTitle = selected.Title;
            var typeValue = string.IsNullOrWhiteSpace(selected.Card.AssetType) ? "不确定" : selected.Card.AssetType.Trim();
            // For example, a stored " Foo " trims to "Foo", was inserted as a custom option above,
            // and so becomes EditAssetType.
            EditAssetType = AssetTypeOptions.Contains(typeValue) ? typeValue : "不确定";
            var rawSoftware = string.IsNullOrWhiteSpace(selected.Card.SoftwareType) ? "Other" : selected.Card.SoftwareType.Trim();
            EditSoftwareType = SoftwareTypeOptions.Any(o => o.Value == rawSoftware) ? rawSoftware : "Other";
            EditSoftwareVersion = selected.Card.SoftwareVersion?.Trim() ?? "";
            EditRenderPipeline = selected.Extras.RenderPipeline ?? "";
        }
        finally
        {
            _isSyncing = false;
        }
    }

    /// <summary>
    /// With the 12 defaults, a custom type goes in at index 11, just before the fallback entry,
    /// giving 13 options; blank or already listed types add nothing.
    /// </summary>
    private void RebuildAssetTypeOptions(string? currentType)
    {
        AssetTypeOptions.Clear();
        foreach (var type in DefaultAssetTypes)
            AssetTypeOptions.Add(type);

        var custom = currentType?.Trim();
        if (!string.IsNullOrWhiteSpace(custom) && !AssetTypeOptions.Contains(custom))
            AssetTypeOptions.Insert(AssetTypeOptions.Count - 1, custom);
    }

    private void RebuildSoftwareTypeOptions(string? currentSoftware)
    {
        SoftwareTypeOptions.Clear();
        foreach (var opt in BaseSoftwareTypeOptions)
            SoftwareTypeOptions.Add(opt);

        var custom = currentSoftware?.Trim();
        // A software type outside the base list is appended at the end, using its own value as the
        // label.
        if (!string.IsNullOrWhiteSpace(custom) && SoftwareTypeOptions.All(o => o.Value != custom))
            SoftwareTypeOptions.Add(new StatusOption(custom, custom));
    }

    private void UpdatePositionState()
    {
        if (Item is null || Library.Assets.Count == 0)
        {
            PositionText = "";
            CanGoPrev = false;
            CanGoNext = false;
            return;
        }

        // An index of -1 means the item is no longer in the list, which is treated the same as
        // having no item.
        var index = Library.Assets.IndexOf(Item);
        if (index < 0)
        {
            PositionText = "";
            CanGoPrev = false;
            CanGoNext = false;
            return;
        }

        // Shown 1-based: index 2 of 5 assets gives "3 / 5", with both Prev and Next enabled.
        PositionText = $"{index + 1} / {Library.Assets.Count}";
        CanGoPrev = index > 0;
        CanGoNext = index < Library.Assets.Count - 1;
    }

    private void OnLibraryAssetUpdated(AssetItemViewModel updated)
    {
        if (ReferenceEquals(Item, updated))
            SyncFromLibrary();
    }

    private void OnLibraryAssetRemoved(string removedId)
    {
        // Ids are compared case-insensitively.
        if (Item is not null && string.Equals(Item.Id, removedId, StringComparison.OrdinalIgnoreCase))
            Library.BackToLibrary();
    }

    [RelayCommand]
    private async Task BackAsync()
    {
        await FlushPendingTextEditsAsync();
        Library.BackToLibrary();
    }

    [RelayCommand]
    private async Task PrevAssetAsync()
    {
        if (Item is null)
            return;

        // Bounds are checked before flushing, so pressing Prev on the first asset saves nothing.
        var index = Library.Assets.IndexOf(Item);
        if (index <= 0)
            return;

        await FlushPendingTextEditsAsync();
        // Clears the previous asset's confirmation so it does not appear on the next one.
        _feedbackTimer.Stop();
        SaveFeedbackText = "";
        // SyncFromLibrary then loads the fields and position from the new selection.
        Library.Selected = Library.Assets[index - 1];
        SyncFromLibrary();
    }

    [RelayCommand]
    private async Task NextAssetAsync()
    {
        if (Item is null)
            return;

        var index = Library.Assets.IndexOf(Item);
        if (index < 0 || index >= Library.Assets.Count - 1)
            return;

        await FlushPendingTextEditsAsync();
        _feedbackTimer.Stop();
        SaveFeedbackText = "";
        Library.Selected = Library.Assets[index + 1];
        SyncFromLibrary();
    }

    [RelayCommand]
    private async Task SaveTitleAsync()
    {
        if (Item is null)
            return;

        var title = EditTitle.Trim();
        if (title.Length == 0)
        {
            EditTitle = Item.Title;
            return;
        }

        if (string.Equals(title, Item.Title, StringComparison.Ordinal))
            return;

        await PersistClassificationAsync(["title"]);
    }

    [RelayCommand]
    private async Task SaveVersionAsync()
    {
        if (Item is null)
            return;

        var version = EditSoftwareVersion.Trim();
        var currentVersion = Item.Card.SoftwareVersion?.Trim() ?? "";
        if (string.Equals(version, currentVersion, StringComparison.Ordinal))
            return;

        await PersistClassificationAsync(["software_version"]);
    }

    [RelayCommand]
    private async Task ResetAutoDetectionAsync()
    {
        // Only offered when the item has manual overrides, and only after the user confirms in the
        // dialog.
        if (Item is null || !Item.HasManualOverrides)
            return;

        var ok = await _dialogs.ConfirmAsync(
            "按自动识别恢复",
            $"要用软件自动识别重新计算“{Item.Title}”的名称、分类、引擎、管线和标签吗？\n\n你的备注、收藏、清单、试用记录和自己加的截图会保留。",
            "恢复自动识别",
            "取消");
        if (!ok)
            return;

        // Clears any confirmation left over from an earlier save before the library resets the
        // item.
        SaveFeedbackText = "";
        await Library.ResetToAutoDetectionAsync(Item);
        SyncFromLibrary();
    }

    public async Task FlushPendingTextEditsAsync()
    {
        if (Item is null)
            return;

        // The note is flushed first, then title and version are compared with the stored values;
        // the other fields are saved as soon as they change, so only these two can still be
        // pending.
        await Item.FlushNoteAsync();

        List<string> editedKeys = [];
        var title = EditTitle.Trim();
        if (title.Length > 0 && !string.Equals(title, Item.Title, StringComparison.Ordinal))
            editedKeys.Add("title");

        var version = EditSoftwareVersion.Trim();
        var currentVersion = Item.Card.SoftwareVersion?.Trim() ?? "";
        if (!string.Equals(version, currentVersion, StringComparison.Ordinal))
            editedKeys.Add("software_version");

        if (editedKeys.Count > 0)
            await PersistClassificationAsync(editedKeys);
    }

    private async Task PersistClassificationAsync(IReadOnlyCollection<string> editedKeys)
    {
        if (Item is null)
            return;

        // Blank fields fall back to the stored title, the fallback asset type or "Other".
        var title = string.IsNullOrWhiteSpace(EditTitle) ? Item.Title : EditTitle.Trim();
        var assetType = string.IsNullOrWhiteSpace(EditAssetType) ? "不确定" : EditAssetType.Trim();
        var softwareType = string.IsNullOrWhiteSpace(EditSoftwareType) ? "Other" : EditSoftwareType.Trim();

        var isEngine = softwareType is "Unity" or "UnrealEngine";
        // A version is kept only for Unity or Unreal; for other software it is saved as empty,
        // which counts as an edit if the card still had a version.
        var softwareVersion = isEngine ? EditSoftwareVersion.Trim() : "";

        // Non-Unity software saves a null pipeline.
        var renderPipeline = softwareType == "Unity"
            ? RenderPipelineCodes.Normalize(EditRenderPipeline)
            : null;

        // Starts from the caller's keys and adds every field whose value differs from the stored
        // one; the case-insensitive set collapses duplicate keys.
        var edited = new HashSet<string>(editedKeys, StringComparer.OrdinalIgnoreCase);
        if (!string.Equals(title, Item.Title, StringComparison.Ordinal)) edited.Add("title");
        var oldAssetType = string.IsNullOrWhiteSpace(Item.Card.AssetType) ? "不确定" : Item.Card.AssetType.Trim();
        if (!string.Equals(assetType, oldAssetType, StringComparison.Ordinal)) edited.Add("asset_type");
        var oldSw = string.IsNullOrWhiteSpace(Item.Card.SoftwareType) ? "Other" : Item.Card.SoftwareType.Trim();
        if (!string.Equals(softwareType, oldSw, StringComparison.Ordinal)) edited.Add("software_type");
        var oldVer = Item.Card.SoftwareVersion?.Trim() ?? "";
        if (!string.Equals(softwareVersion, oldVer, StringComparison.Ordinal)) edited.Add("software_version");
        if (softwareType == "Unity" && !string.Equals(renderPipeline, Item.Extras.RenderPipeline, StringComparison.Ordinal))
            edited.Add("render_pipeline");

        var ok = await Library.SaveMetadataClassificationAsync(
            Item,
            title,
            assetType,
            softwareType,
            softwareVersion,
            renderPipeline,
            edited);
        // On a failed save the edit fields keep the user's values and no resync happens.
        if (!ok)
            return;

        SaveFeedbackText = "修改已保存";
        // Stopping first restarts the full three-second countdown when saves come in quick
        // succession.
        _feedbackTimer.Stop();
        _feedbackTimer.Start();
        SyncFromLibrary();
    }

    partial void OnEditAssetTypeChanged(string value)
    {
        // A change to a blank value is ignored rather than saved.
        if (_isSyncing || Item is null || string.IsNullOrWhiteSpace(value))
            return;

        var oldValue = string.IsNullOrWhiteSpace(Item.Card.AssetType) ? "不确定" : Item.Card.AssetType.Trim();
        var newValue = value.Trim();
        if (string.Equals(newValue, oldValue, StringComparison.Ordinal))
            return;

        // The save is started without awaiting its task.
        _ = PersistClassificationAsync(["asset_type"]);
    }

    partial void OnEditSoftwareTypeChanged(string value)
    {
        if (_isSyncing || Item is null || string.IsNullOrWhiteSpace(value))
            return;

        var oldValue = string.IsNullOrWhiteSpace(Item.Card.SoftwareType) ? "Other" : Item.Card.SoftwareType.Trim();
        var newValue = value.Trim();
        if (string.Equals(newValue, oldValue, StringComparison.Ordinal))
            return;

        _ = PersistClassificationAsync(["software_type"]);
    }

    partial void OnEditRenderPipelineChanged(string value)
    {
        // The pipeline is saved only while the software type is Unity, and compared after
        // normalization, so a change that normalizes to the stored code saves nothing.
        if (_isSyncing || Item is null || !IsUnitySoftware)
            return;

        var normalized = RenderPipelineCodes.Normalize(value);
        if (string.Equals(normalized, Item.Extras.RenderPipeline, StringComparison.Ordinal))
            return;

        _ = PersistClassificationAsync(["render_pipeline"]);
    }
}
