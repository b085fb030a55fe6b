namespace BraroLio.Core.Analysis;

/// <summary>.keyword 中每条模型词条。</summary>
public sealed record KeywordEntry(
    string Term,
    string Zh,
    string En,
    string Category);
