namespace BraroLio.App.ViewModels.Pages;

/// <summary>检查列表阶段：加载元数据 → 不可用 → 检查中 → 已暂停 → 完成 → 导入中 → 已导入。</summary>
public enum ListCheckStage { Loading, Unavailable, Checking, Paused, Done, Importing, Imported }
