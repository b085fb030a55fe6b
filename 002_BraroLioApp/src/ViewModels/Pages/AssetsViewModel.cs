/*
 * Immutable records carry display data for an assets page: labelled counts with symbols, gallery
 * images sorted into package icons or ordinary images, and value/label choices whose ToString
 * shows only the label.
 */
using Wpf.Ui.Controls;
using AssetImage = BraroLio.Core.Models.AssetImage;

namespace BraroLio.App.ViewModels.Pages;

public sealed record ContentStat(string Label, int Count, SymbolRegular Symbol)
{
    public string CountText => Count.ToString("N0");
}

public sealed record GalleryImage(string Path, string Caption, bool IsUserScreenshot, AssetImage Source)
{
    /// <summary>
    /// A user screenshot is never treated as a package icon.
    /// </summary>
    public bool IsPackageIcon => !IsUserScreenshot && AssetItemViewModel.IsPackageIconCaption(Source.Caption);
    public bool IsNormalImage => !IsPackageIcon;
    public string RemoveText => IsUserScreenshot ? "删除这张截图" : "不显示这张图";
    /// <summary>
    /// Exactly one of NormalPath and IconPath carries Path.
    /// </summary>
    public string NormalPath => IsNormalImage ? Path : "";
    public string IconPath => IsPackageIcon ? Path : "";
}

public sealed record StatusOption(string Value, string Label)
{
    public override string ToString() => Label;
}

public sealed record LicenseOption(string Value, string Label)
{
    public override string ToString() => Label;
}
