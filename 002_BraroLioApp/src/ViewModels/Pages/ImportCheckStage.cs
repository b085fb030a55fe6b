namespace BraroLio.App.ViewModels.Pages;

/// <summary>导入自检弹窗阶段：选文件 → 校验中 → 检查报告 → 失败 / 已导入。</summary>
public enum ImportCheckStage { Choose, Checking, Done, Failed, Imported }
