namespace BraroLio.App.Services;

/// <summary>对话框选择结果。None 与 Cancel 同值：什么都没选。</summary>
public enum DialogChoice { Cancel, Primary, Secondary, None = Cancel }
