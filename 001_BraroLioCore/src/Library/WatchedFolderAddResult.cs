namespace BraroLio.Core.Library;

/// <summary>添加监视文件夹的结果。</summary>
public enum WatchedFolderAddResult
{
    Added,
    AlreadyWatched,
    InsideWatched
}
