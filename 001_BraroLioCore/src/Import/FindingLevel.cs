namespace BraroLio.Core.Import;

/// <summary>
/// 体检结论的轻重。排序按数值从大到小，越往后越严重。
/// </summary>
public enum FindingLevel
{
    Ok,
    Info,
    Warning,
    Problem,
}
