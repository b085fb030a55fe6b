namespace BraroLio.Core.Library;

/// <summary>已保存的游戏预览图记录。</summary>
public sealed record SavedPreview(string FilePath, string SourcePath, PackagePreviewKind Kind);
