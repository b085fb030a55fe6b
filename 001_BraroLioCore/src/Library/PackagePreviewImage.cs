namespace BraroLio.Core.Library;

/// <summary> 素材包里的一张预览图。 </summary>
public sealed record PackagePreviewImage(string SourcePath, byte[] Data, PackagePreviewKind Kind, int Rank, bool SwapRedBlue = false);
