namespace BraroLio.App.ViewModels.Pages;

/// <summary>单项检查结果：待检 / 检查中 / 可安装 / 警告 / 问题 / 已安装 / 已阻止 / 失败。</summary>
public enum ListCheckState { Waiting, Checking, Ok, Warn, Problem, Imported, Blocked, Failed }
