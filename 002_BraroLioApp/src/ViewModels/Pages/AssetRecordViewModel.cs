/*
 * Wraps either a version test or an asset issue in one display record, so both kinds can be listed
 * together with a heading, result text, colour tone, problem, solution and date. Text for a test
 * comes from its engine, version and status, and text for an issue from its title and resolved
 * flag. Changing IsResolved raises change notifications for ResultText and ResultTone.
 */
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using BraroLio.Core.Models;

namespace BraroLio.App.ViewModels.Pages;

public sealed partial class AssetRecordViewModel : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ResultText), nameof(ResultTone))]
    private bool _isResolved;

    /// <summary>
    /// Private so that only the two From factories build instances; each sets exactly one of test
    /// or issue, which the Issue! dereferences below rely on. The field is set directly, so no
    /// change notification fires during construction.
    /// </summary>
    private AssetRecordViewModel(VersionTest? test, AssetIssue? issue)
    {
        Test = test;
        Issue = issue;
        _isResolved = issue?.IsResolved ?? false;
    }

    public static AssetRecordViewModel From(VersionTest test) => new(test, null);
    public static AssetRecordViewModel From(AssetIssue issue) => new(null, issue);

    public VersionTest? Test { get; }
    public AssetIssue? Issue { get; }

    public bool IsIssue => Issue is not null;
    public string Id => Test?.Id ?? Issue!.Id;
    public System.DateTime UpdatedAt => Test?.UpdatedAt ?? Issue!.UpdatedAt;

    public string Heading
    {
        get
        {
            if (Test is not null)
            {
                var engine = Test.SoftwareType switch
                {
                    "Unity" => "Unity",
                    "UnrealEngine" => "UE",
                    _ => "",
                };
                // Blank parts are dropped before joining, so UnrealEngine with version 5.3 gives
                // "UE 5.3", and an unknown engine with a blank version leaves nothing and falls
                // back to the fixed label.
                var v = string.Join(" ", new[] { engine, Test.SoftwareVersion }.Where(s => !string.IsNullOrWhiteSpace(s)));
                return string.IsNullOrWhiteSpace(v) ? "没写版本" : v;
            }
            return string.IsNullOrWhiteSpace(Issue!.Title) ? "问题记录" : Issue.Title;
        }
    }

    public string ResultText
    {
        get
        {
            if (Test is null) return IsResolved ? "已解决" : "没解决";
            // A status found in ResultOptions shows its label; the recommended status is not
            // listed there and gets its own text, and any other status is shown as stored.
            var mapped = ResultOptions.FirstOrDefault(o => o.Value == Test.Status)?.Label;
            return mapped ?? (Test.Status == "推荐版本" ? "推荐用这个版本" : Test.Status);
        }
    }

    public string ResultTone
    {
        get
        {
            if (Test is not null)
            {
                // Statuses not named here, including the minor-problem option and unknown values,
                // fall to Caution.
                return Test.Status switch
                {
                    "正常" or "推荐版本" or "基本正常" => "Good",
                    "无法使用" or "有明显问题" => "Bad",
                    "未测试" => "Neutral",
                    _ => "Caution",
                };
            }
            return IsResolved ? "Good" : "Caution";
        }
    }

    /// <summary>
    /// Null text becomes empty and is trimmed, so whitespace-only text makes HasProblem false.
    /// </summary>
    public string Problem => (Test is not null ? Test.ProblemDescription ?? "" : Issue!.Description ?? "").Trim();
    public bool HasProblem => Problem.Length > 0;

    public string Solution => (Test is not null ? Test.Solution ?? "" : Issue!.Solution ?? "").Trim();
    public bool HasSolution => Solution.Length > 0;

    public string DateText => UpdatedAt.ToString("yyyy-MM-dd");

    /// <summary>
    /// Maps stored status values to display labels for ResultText.
    /// </summary>
    public static IReadOnlyList<StatusOption> ResultOptions { get; } = new[]
    {
        new StatusOption("正常", "能正常用"),
        new StatusOption("有小问题", "有小问题"),
        new StatusOption("有明显问题", "问题比较大"),
        new StatusOption("无法使用", "用不了"),
    };
}
