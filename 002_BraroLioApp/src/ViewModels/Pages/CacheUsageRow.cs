namespace BraroLio.App.ViewModels.Pages;

/// <summary>缓存占用里的一行：名字、引擎标记、大小文字和所占比例。</summary>
public sealed record CacheUsageRow(string Name, string EngineBadge, string SizeText, double Ratio);
