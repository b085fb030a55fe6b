namespace BraroLio.Core.Projects;

/// <summary>
/// 搜索的结果。把「找到了什么」和「是否叫停了」分开写。
/// <paramref name="Stopped"/> means the walk stopped before it covered its scope: the
/// matches found so far are real, but entries it never reached may still have a match.
/// </summary>
public sealed record ProjectSearchResult(IReadOnlyDictionary<string, GameProject> Found, bool Stopped);
