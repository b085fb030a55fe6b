namespace BraroLio.Core.Library;

/// <summary>记忆库统计信息。</summary>
public sealed record AssetLibraryStats(int Assets, int Screenshots, int Records, int Notes);
