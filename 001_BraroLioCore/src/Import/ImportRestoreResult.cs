/*
 * Outcome of a restore. It counts as succeeded only when Failures is empty, whatever the other
 * counts are.
 */
namespace BraroLio.Core.Import;

/// <summary>
/// 还原的结果：放进回收站的个数、放回原样的文件数、没做成的项、备份不见了的文件数。
/// </summary>
public sealed record ImportRestoreResult(int Recycled, int RestoredFiles, IReadOnlyList<string> Failures, int MissingBackups)
{
    public bool Succeeded => Failures.Count == 0;
}
