/*
 * Holds one onboarding checklist entry: number, title and step are fixed at construction, while
 * IsCurrent and IsDone raise change notifications so bound templates update whenever they are set.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace BraroLio.App.ViewModels;

/// <summary>
/// 引导清单里的单项（绑定 ListBox 的数据模板）。
/// <see cref="IsCurrent"/> 表示当前步骤；<see cref="IsDone"/> 表示已完成。
/// </summary>
public sealed partial class OnboardingStepItem : ObservableObject
{
    [ObservableProperty]
    private bool _isCurrent;

    [ObservableProperty]
    private bool _isDone;

    public OnboardingStepItem(int number, string title, OnboardingStep step)
    {
        Number = number;
        Title = title;
        Step = step;
    }

    public int Number { get; }

    public string Title { get; }

    public OnboardingStep Step { get; }
}
