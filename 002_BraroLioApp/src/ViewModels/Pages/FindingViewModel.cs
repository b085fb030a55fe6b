/*
 * Wraps one import finding for display. The constructor numbers its steps and shows the first six
 * files, and ShowMoreFiles appends up to fifty more per click. UpdateMore runs after each of those
 * and recomputes whether a "show more" link appears and what it says. The remaining read-only
 * properties turn the finding's level, text fields and rule id into strings and flags for binding.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroLio.App.Controls;
using BraroLio.Core.Import;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;

namespace BraroLio.App.ViewModels.Pages;

//==================================================================
// "问题"屏——会走到下一步的那一项，是一整张发现卡片：
// 严重度 + 标题 + 为什么 + 步骤
// + 备用办法 + 涉及文件。 一个结果里同一类的项目还是折叠成一组（可能有几百项）， 但只折"依赖""缺文件"。
//==================================================================
/// <summary>一张发现卡片（会走到下一步）。 `Findings` 可能有几百张（可疑文件、缺依赖），分组折叠仍然把这两类留成一整张卡；
/// 卡里的文件列表只先画前几个，省得一条就把拼图气泡塞满——"再列出 N 个" 是那个点，点一下再长。</summary>
public sealed partial class FindingViewModel : ObservableObject
{
    /// <summary>
    /// FirstFiles is how many files are shown at first. MoreFiles is the batch added per click and
    /// also the number promised in the link text.
    /// </summary>
    private const int FirstFiles = 6;
    private const int MoreFiles = 50;

    /// <summary>这一张卡片画得出来的那部分文件（绑定用）。</summary>
    public ObservableCollection<string> Files { get; } = new();

    [ObservableProperty] private bool _hasMoreFiles;
    [ObservableProperty] private string _moreFilesText = "";

    public FindingViewModel(ImportFinding finding)
    {
        Finding = finding;
        // Each step gets a 1-based number, a flag for whether the list has more than one step, and
        // a flag for whether it is the last step.
        Steps = finding.StepList
            .Select((text, i) => new ProblemStep(i + 1, text, finding.StepList.Count > 1, i == finding.StepList.Count - 1))
            .ToList();

        foreach (var file in finding.FileList.Take(FirstFiles))
        {
            Files.Add(file);
        }

        UpdateMore();
    }

    [RelayCommand]
    private void ShowMoreFiles()
    {
        // Skip(Files.Count) resumes right after what is already shown, so repeated clicks never
        // add a file twice.
        foreach (var more in Finding.FileList.Skip(Files.Count).Take(MoreFiles))
        {
            Files.Add(more);
        }

        UpdateMore();
    }

    private void UpdateMore()
    {
        var all = Finding.FileList.Count;
        // Worked example with 120 listed files: 6 are shown at first ("再列出 50 个"), then 56, then
        // 106 ("再列出 14 个"), and finally 120 with the link hidden.
        var remaining = all - Files.Count;

        HasMoreFiles = remaining > 0;
        MoreFilesText = remaining > 0 ? $"再列出 {Math.Min(remaining, MoreFiles)} 个" : "";

        // 列表已经全画出来了，但涉及文件一共有 TotalFiles 个，比列表里的多：老实说只列出了前几个
        if (!HasMoreFiles && Finding.TotalFiles > all)
        {
            // For example, 120 listed files out of a TotalFiles of 300 gives "只列出前 120 个", while
            // HasMoreFiles stays false.
            MoreFilesText = $"只列出前 {all} 个";
        }
    }

    public ImportFinding Finding { get; }

    /// <summary>
    /// Any level other than the three named ones falls through to "ok".
    /// </summary>
    public string Kind => Finding.Level switch
    {
        FindingLevel.Problem => "error",
        FindingLevel.Warning => "warn",
        FindingLevel.Info => "info",
        _ => "ok",
    };
    public string Title => Finding.Title;
    public string Why => Finding.Why ?? "";
    public bool HasWhy => !string.IsNullOrWhiteSpace(Finding.Why);

    /// <summary>带编号的步骤（编号圆圈 + 两步之间的竖线， 见 <see cref="ProblemStepListControl"/> 的模板）。</summary>
    public IReadOnlyList<ProblemStep> Steps { get; }
    public bool HasSteps => Steps.Count > 0;

    public string Alternative => Finding.Alternative ?? "";
    public bool HasAlternative => !string.IsNullOrWhiteSpace(Finding.Alternative);

    /// <summary>「另一种办法：」用粗体强调标签，后面接说明——跟设计稿里那个**实心块** 的两种颜色不是一回事，那不是这一屏的写法，这里是 Figma 里的文字样式 （只有 apply-ready 那块绿色区域才是绿字）。 拼出一句用 XAML 的 <see cref="FindingAlternativeText"/> 附加属性画——属性值里 不能嵌 Run，所以这一屏在自己的文法里拼不上。</summary>
    public string AlternativeMarkup => HasAlternative ? $"「另一种办法：」{Finding.Alternative}" : "";

    /// <summary>规则 id（整张卡会走到下一步的项目都有；显示在"涉及文件"上面，小字样式）。</summary>
    public string RuleText => Finding.RuleId != null ? $"规则 {Finding.RuleId}" : "";
    public bool HasRule => Finding.RuleId != null;

    /// <summary>这张卡有没有画出来的文件。</summary>
    public bool HasFiles => Files.Count > 0;

    /// <summary>
    /// Counts from TotalFiles, not from the shown or listed files, and is formatted with thousands
    /// separators.
    /// </summary>
    public string FilesTitle => $"相关文件（{Finding.TotalFiles:N0} 个）";
}

/// <summary>设置页上连接方式的一行：<see cref="State"/> 直接让数据模板决定圆圈上放 ✔ 还是 1/2， 不把符号本身存进视图模型（SymbolRegular 是显示关注点）。</summary>
public sealed record GuideStep(int Number, string Title, string Text, string State, bool Last = false)
{
    public override string ToString() => $"第 {Number} 步：{Title}，{Text}";
}
