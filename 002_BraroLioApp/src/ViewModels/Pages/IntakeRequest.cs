namespace BraroLio.App.ViewModels.Pages;

/// <summary>识别队列里的一项；Force 表示已经在库里也要重新识别。</summary>
public sealed record IntakeRequest(string Path, bool Force);
