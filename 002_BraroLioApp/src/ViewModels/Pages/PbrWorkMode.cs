namespace BraroLio.App.ViewModels.Pages;

/// <summary>本机 PBR 模型的工作模式：合成 PBR / 转换 / 拆分还原。</summary>
public enum PbrWorkMode { Pack, Convert, Split }
