/*
 * Keeps fixed Chinese interface strings and the names of external programs as compile-time
 * constants, so several screens can share one wording.
 */
namespace BraroLio.Core.Copy;

/// <summary>界面上反复用到的短文字与外部程序名。</summary>
public static class UiText
{
    public const string Cancel = "取消";
    public const string Later = "以后再说";
    public const string GotIt = "知道了";
    public const string Notice = "提示";
    public const string ProblemTitle = "出了点问题";
    public const string ReportProblem = "把这个问题反馈给我们";
    public const string FeedbackTitle = "意见反馈";
    /// <summary>反馈来源：提示框。</summary>
    public const string FeedbackNoticeSource = "提示框";
    /// <summary>反馈来源：问题说明框。</summary>
    public const string FeedbackProblemSource = "问题说明框";
    /// <summary>从提示框发起的反馈归为「问题反馈」。</summary>
    public const string FeedbackTypeBug = "bug";
    /// <summary>反馈正文里标题与详情之间的分隔。</summary>
    public const string DetailSeparator = "\n\n";
    public const string AutoUpdateTitle = "需要更新技艺宝盒";
    public const string ForceUpdateExit = "退出软件";
    /// <summary>
    /// The prefix and suffix wrap a title in corner quotes. The title is built as prefix, then the
    /// item name, then the suffix.
    /// </summary>
    public const string SquareCreditsTitlePrefix = "「";
    public const string SquareCreditsTitleSuffix = "」的素材署名";
    public const string ExplorerExe = "explorer.exe";
    /// <summary>资源管理器打开回收站用的外壳路径。</summary>
    public const string RecycleBinExplorerArg = "shell:RecycleBinFolder";
}
