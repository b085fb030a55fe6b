/*
 * Turns one asset card, plus optional user-entered version and problem text, into a plain-text
 * report with fixed Chinese headings. Sections follow a set order: card metadata, analysis
 * summary, folders, file-type counts, user input, version tests, issues and screenshots. Empty
 * collections and blank input become placeholder lines, and long lists are cut to a fixed count.
 * The class holds no state.
 */
namespace BraroLio.Core.Reports;

using BraroLio.Core.Models;
using System.IO;
using System.Linq;
using System.Text;
public sealed class IssueReportService
{
    public string BuildReport(AssetCard card, string userSoftwareVersion = "", string userProblem = "", bool hideFullPath = true)
    {
        // With hideFullPath at its default of true, only the original file name appears, so the
        // local folder layout stays out of the report.
        var path = hideFullPath ? card.OriginalFileName : card.LocalPath;
        var sb = new StringBuilder();
        sb.AppendLine("资源包整体报告");
        sb.AppendLine();
        sb.AppendLine($"资源包名称：{card.Title}");
        sb.AppendLine($"资源包路径：{path}");
        sb.AppendLine($"资源包类型：{card.AssetType}");
        sb.AppendLine($"适用软件：{DisplaySoftware(card.SoftwareType)}");
        sb.AppendLine($"当前状态：{card.Status}");
        sb.AppendLine();
        sb.AppendLine("自动分析摘要：");
        sb.AppendLine(card.Summary);
        sb.AppendLine();
        sb.AppendLine("包内主要结构：");
        sb.AppendLine(card.MainDirs.Count == 0 ? "未识别到明显目录结构" : string.Join("、", card.MainDirs.Take(12)));
        sb.AppendLine();
        sb.AppendLine("主要文件类型统计：");
        // File types are listed by descending count and capped at twelve; e.g. {".png":40,
        // ".fbx":3} prints ".png 40 个、.fbx 3 个".
        sb.AppendLine(card.MainFileTypes.Count == 0 ? "暂无文件类型统计" : string.Join("、", card.MainFileTypes.OrderByDescending(x => x.Value).Take(12).Select(x => $"{x.Key} {x.Value} 个")));
        sb.AppendLine();
        sb.AppendLine("用户使用的软件版本：");
        sb.AppendLine(string.IsNullOrWhiteSpace(userSoftwareVersion) ? "未填写" : userSoftwareVersion);
        sb.AppendLine();
        sb.AppendLine("用户问题描述：");
        sb.AppendLine(string.IsNullOrWhiteSpace(userProblem) ? "未填写" : userProblem);
        sb.AppendLine();
        sb.AppendLine("版本测试记录摘要：");
        if (card.VersionTests.Count == 0)
        {
            sb.AppendLine("暂无版本测试记录。");
        }
        else
        {
            // Only the first eight tests are listed, in the card's stored order; issues and
            // screenshots use the same cap below.
            foreach (var test in card.VersionTests.Take(8))
            {
                sb.AppendLine($"- {test.SoftwareType} {test.SoftwareVersion}：{test.Status}；问题：{Blank(test.ProblemDescription)}；解决方案：{Blank(test.Solution)}");
            }
        }
        sb.AppendLine();
        sb.AppendLine("问题记录摘要：");
        if (card.Issues.Count == 0)
        {
            sb.AppendLine("暂无问题记录。");
        }
        else
        {
            foreach (var issue in card.Issues.Take(8))
            {
                sb.AppendLine($"- {issue.Title}（{issue.IssueType}）：{Blank(issue.Description)}；已解决：{(issue.IsResolved ? "是" : "否")}");
            }
        }
        sb.AppendLine();
        sb.AppendLine("截图：");
        sb.AppendLine(card.Images.Count == 0 ? "暂无截图记录。" : string.Join("、", card.Images.Take(8).Select(x => x.ImageType + ":" + Path.GetFileName(x.ImagePath))));
        sb.AppendLine();
        sb.AppendLine("本报告由【技艺宝盒】生成。");
        return sb.ToString();
    }

    /// <summary>
    /// Maps the stored software type to a display label. Any value outside the four known cases,
    /// including an empty string, shows as the uncertain label.
    /// </summary>
    private static string DisplaySoftware(string softwareType) => softwareType switch
    {
        "Unity" => "Unity",
        "UnrealEngine" => "Unreal Engine",
        "ThreeD" => "3D",
        "Texture" => "贴图",
        _ => "不确定"
    };

    /// <summary>
    /// A null or whitespace-only optional field prints as a dash, so the slot in the line is never
    /// left empty.
    /// </summary>
    private static string Blank(string? value) => string.IsNullOrWhiteSpace(value) ? "-" : value!;
}
