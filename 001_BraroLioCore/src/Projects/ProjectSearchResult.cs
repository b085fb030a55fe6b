namespace BraroLio.Core.Projects;

/// <summary>
/// 搜索的结果。把「找到了什么」和「是否叫停了」分开写。
/// </summary>
public sealed record ProjectSearchResult(IReadOnlyDictionary<string, GameProject> Found, bool Stopped);
