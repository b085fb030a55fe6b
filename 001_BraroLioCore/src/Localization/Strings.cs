namespace BraroLio.Core.Localization;

/// <summary>项目写入预留等共用提示文字。</summary>
public static class Strings
{
    public const string RetryLater = "稍后重试";
    public const string ProjectWorkDuplicateTitle = "这个项目正在处理中";
    public const string ProjectWorkDuplicateBody = "另一个操作正在改动这个项目（或它所在、包含它的文件夹）。等它完成后再试一次。";
    public const string ProjectWorkStateChangedTitle = "项目刚刚有了变化";
    public const string ProjectWorkStateChangedBody = "检查之后，这个项目又被其他操作改动过。请重新检查一遍，再继续。";
}
