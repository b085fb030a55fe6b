namespace BraroLio.App.Services;

/// <summary>对话框选择结果。</summary>
public enum DialogChoice { Cancel, Primary, Secondary }
