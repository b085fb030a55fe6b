using CommunityToolkit.Mvvm.ComponentModel;
using BraroLio.Core.Library;

namespace BraroLio.App.ViewModels.Pages;

/// <summary>「我的素材」侧栏和菜单里的一张清单：包着核心库的 <see cref="AssetList"/>。</summary>
public sealed partial class AssetListViewModel : ObservableObject
{
    public AssetListViewModel(AssetList model) => Model = model;

    public AssetList Model { get; }

    public string Id => Model.Id;
    public string Name => Model.Name;
    /// <summary>
    /// Read live from CardIds, so bindings only see a new count after Refresh raises it.
    /// </summary>
    public int Count => Model.CardIds.Count;

    /// <summary>拖动中的卡片已经全在这个清单里了：不再接收这次拖放。</summary>
    [ObservableProperty]
    private bool _isDragFull;

    /// <summary>拖动时清单行右边的那句说明，例如“已有 2 个”。</summary>
    [ObservableProperty]
    private string _dragNote = "";

    /// <summary>
    /// Matches by card id, so any item with the same Id counts as already present.
    /// </summary>
    public bool Contains(AssetItemViewModel item) => Model.CardIds.Contains(item.Id);

    /// <summary>改名、加减素材之后，让绑定重新读名字和个数。</summary>
    public void Refresh()
    {
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(Count));
    }
}
