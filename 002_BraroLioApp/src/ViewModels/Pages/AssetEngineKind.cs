namespace BraroLio.App.ViewModels.Pages;

/// <summary>资产所属引擎类别。</summary>
public enum AssetEngineKind { Unity, Unreal, Other }
