namespace BraroLio.App.ViewModels.Pages;

/// <summary>右侧预览用哪种排版：没图 / 单贴图 / 拼装缩略图 / 图标。</summary>
public enum PreviewLayout { None, Single, Mosaic, Icon }
