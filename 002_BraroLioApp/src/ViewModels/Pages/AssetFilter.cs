namespace BraroLio.App.ViewModels.Pages;

/// <summary>资产列表的筛选视图：包括引擎类型筛选（Unity/Unreal/Other）和特殊类型筛选（收藏/缺失）。</summary>
public enum AssetFilter { All, Unity, Unreal, Other, Favorites, Missing, List }
