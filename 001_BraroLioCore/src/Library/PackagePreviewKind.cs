namespace BraroLio.Core.Library;

/// <summary>一张包内预览图的来历：包自带的图标，或包里的截图/预览大图。</summary>
public enum PackagePreviewKind
{
    PackageIcon,
    PackageCapture
}
