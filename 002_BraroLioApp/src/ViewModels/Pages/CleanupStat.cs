namespace BraroLio.App.ViewModels.Pages;

/// <summary>汇总数字旁边的一个小统计块。</summary>
public sealed record CleanupStat(string Text, string Kind);
