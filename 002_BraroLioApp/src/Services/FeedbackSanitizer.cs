using System.Text;
using System.Text.RegularExpressions;

namespace BraroLio.App.Services;

/// <summary>
/// 反馈内容脱敏：去掉用户名目录、邮箱地址，截到合适长度；报错医生用它精简报错原文。
/// </summary>
public static partial class FeedbackSanitizer
{
    private const int MaxReportLength = 3000;
    private const int MaxTitleLength = 80;
    private const int MaxCompactLines = 20;

    [GeneratedRegex(@"(?i)([a-z]:[\\/](?:users|documents and settings)[\\/])[^\\/\r\n]+")]
    private static partial Regex WindowsUserDirectory();

    [GeneratedRegex(@"(/(?:home|Users)/)[^/\r\n]+")]
    private static partial Regex UnixUserDirectory();

    [GeneratedRegex(@"[\w.+-]+@[\w-]+(\.[\w-]+)+")]
    private static partial Regex EmailAddress();

    [GeneratedRegex(@"(?i)(error|exception|failed|cs\d{4}|fatal)")]
    private static partial Regex ErrorLine();

    /// <summary>把用户名目录和邮箱换成占位符，去掉首尾空白。</summary>
    public static string SanitizeForErrorReport(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        var result = WindowsUserDirectory().Replace(text, "$1<用户名>");
        result = UnixUserDirectory().Replace(result, "$1<用户名>");
        result = EmailAddress().Replace(result, "<邮箱>").Trim();
        return result.Length > MaxReportLength ? result[..MaxReportLength] : result;
    }

    /// <summary>「补充报错规则」反馈的标题：脱敏后第一行非空文字。</summary>
    public static string BuildErrorRuleTitle(string sanitized)
    {
        var first = sanitized.Split('\n').Select(line => line.Trim()).FirstOrDefault(line => line.Length > 0) ?? "";
        var title = "未识别的报错：" + first;
        return title.Length > MaxTitleLength ? title[..MaxTitleLength] : title;
    }

    /// <summary>
    /// 精简报错：只留像报错的行（去重，最多 20 行），前面标上引擎；没有像报错的行时留前几行原文。
    /// </summary>
    public static string BuildCompactErrorSummary(string? text, string? engine)
    {
        var lines = SanitizeForErrorReport(text).Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0).ToList();
        if (lines.Count == 0) return "";
        var errors = lines.Where(line => ErrorLine().IsMatch(line)).Distinct().ToList();
        var chosen = (errors.Count > 0 ? errors : lines).Take(MaxCompactLines);
        var builder = new StringBuilder();
        if (!string.IsNullOrEmpty(engine)) builder.Append("[引擎] ").AppendLine(engine);
        foreach (var line in chosen) builder.AppendLine(line);
        return builder.ToString().TrimEnd();
    }
}

/// <summary>反馈时自动附上的诊断摘要：来自哪个页面、软件版本、系统版本和问题摘要（已脱敏）。</summary>
public static class DiagnosticContextRecorder
{
    public static string BuildSummary(string pageName, string? issueSummary)
    {
        var builder = new StringBuilder()
            .AppendLine($"页面：{pageName}")
            .AppendLine($"版本：{App.AppVersion}（{AppChannel.DisplayName}）")
            .AppendLine($"系统：{Environment.OSVersion.VersionString}");
        var summary = Sanitize(issueSummary ?? "");
        if (summary.Length > 0) builder.AppendLine().Append(summary);
        return builder.ToString().TrimEnd();
    }

    public static string Sanitize(string text) => FeedbackSanitizer.SanitizeForErrorReport(text);
}
