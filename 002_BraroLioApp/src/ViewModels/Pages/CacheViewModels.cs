/*
 * Keeps the cache-cleanup page's size figures current: each group holds its category items, tracks
 * scan and measure progress, and works out the bytes it would free. An item's check change calls
 * back into its group's NotifyItemChanged, which recalculates the group and then runs the callback
 * the group got from its creator, so the page can update its overall totals. SetItems replaces the
 * group's contents and marks it scanned. The group's own check box triggers the same
 * recalculate-then-callback path.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using BraroLio.Core.Cleanup;
using BraroLio.Core.Projects;

namespace BraroLio.App.ViewModels.Pages;

/// <summary>一类缓存：一个项目一组，或者一组放在项目外的公共目录。</summary>
public sealed partial class CacheGroupViewModel : ObservableObject
{
    /// <summary>
    /// Callback run after every recalculation caused by the group's or an item's check change, so
    /// the owner can refresh figures that span all groups.
    /// </summary>
    private readonly Action _changed;

    public CacheGroupViewModel(GameProject? project, string title, string subtitle, bool isChecked, Action changed)
    {
        Project = project;
        Title = title;
        Subtitle = subtitle;
        _isChecked = isChecked;
        _changed = changed;
    }

    /// <summary>项目；<see langword="null"/> 表示这是放在项目外面的公共目录。</summary>
    public GameProject? Project { get; }

    /// <summary>这一组是不是放在项目外面的公共目录。</summary>
    public bool IsShared => Project is null;

    public string Title { get; }

    public string Subtitle { get; }

    /// <summary>
    /// A null project and any unrecognised engine string both give "PC".
    /// </summary>
    public string EngineBadge => Project?.Engine switch
    {
        "unity" => "Unity",
        "unreal" => "UE",
        _ => "PC",
    };

    public ObservableCollection<CacheItemViewModel> Items { get; } = [];

    /// <summary>
    /// ShowItems also depends on Items.Count, and changes to Items raise no notification, so
    /// SetItems raises ShowItems and IsEmpty by hand.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowItems))]
    private bool _isChecked;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasInUse))]
    private string? _inUseText;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasProblem), nameof(IsEmpty))]
    private string? _problemText;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    private bool _isScanned;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TotalText))]
    private bool _isMeasuring;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TotalText))]
    private long _totalBytes;

    /// <summary>勾上并经过安全检查后，这一组实际要清理的字节数。</summary>
    [ObservableProperty]
    private long _selectedBytes;

    /// <summary>已经量好、又不需要自己判断的那一部分总共多大。全部量完之前只是一个目前为止的数。</summary>
    public long SafeBytes { get; private set; }

    /// <summary>同一批里、需要自己判断的那一部分有多大。</summary>
    public long CautionBytes { get; private set; }

    public bool HasInUse => !string.IsNullOrEmpty(InUseText);

    public bool HasProblem => !string.IsNullOrEmpty(ProblemText);

    /// <summary>扫完了，也没有问题，可是里面一个类目都没有。</summary>
    public bool IsEmpty => IsScanned && !HasProblem && Items.Count == 0;

    /// <summary>只有勾上了、又有东西可以选的时候才把具体类目摊开。</summary>
    public bool ShowItems => IsChecked && Items.Count > 0;

    /// <summary>
    /// True when Items is empty; TotalText checks for an empty list before it relies on this.
    /// </summary>
    public bool AllMeasured => Items.All(i => i.IsMeasured);

    /// <summary>先说这一批的总数，量完一项加一项，全部量完了再给准数。</summary>
    public string TotalText
    {
        get
        {
            // Checks run in order: not scanned yet, then nothing found, then finished. Example:
            // two of three items measured at 5 MB in total shows "已算出" with 5 MB formatted and an
            // ellipsis, and "正在计算…" while that sum is still zero.
            if (!IsScanned)
            {
                return "正在查找…";
            }

            if (Items.Count == 0)
            {
                return "";
            }

            if (!IsMeasuring && AllMeasured)
            {
                return "一共 " + ByteSize.Format(TotalBytes);
            }

            return TotalBytes <= 0 ? "正在计算…" : "已算出 " + ByteSize.Format(TotalBytes) + "…";
        }
    }

    /// <summary>
    /// Items should be built with this same group, because their check changes report back through
    /// it.
    /// </summary>
    public void SetItems(IEnumerable<CacheItemViewModel> items)
    {
        Items.Clear();
        foreach (var item in items)
        {
            Items.Add(item);
        }

        // Set only after all items are added, so IsEmpty and TotalText see the final count.
        IsScanned = true;
        Recalculate();
        OnPropertyChanged(nameof(ShowItems));
        OnPropertyChanged(nameof(IsEmpty));
    }

    public void Recalculate()
    {
        // Only measured items count, so the totals grow as sizes arrive.
        TotalBytes = Items.Where(i => i.IsMeasured).Sum(i => i.Item.SizeBytes);
        SafeBytes = Items.Where(i => i.IsMeasured && !i.IsCaution).Sum(i => i.Item.SizeBytes);
        CautionBytes = Items.Where(i => i.IsMeasured && i.IsCaution).Sum(i => i.Item.SizeBytes);
        // Zero while the group is unchecked or in use. Example: with the group checked, A (100,
        // checked), B (50, checked, with a warning) and C (30, unchecked) give 100.
        SelectedBytes = IsChecked && !HasInUse
            ? Items.Where(i => i.IsChecked && i.IsMeasured && !i.HasWarning).Sum(i => i.Item.SizeBytes)
            : 0;
        // TotalText also depends on IsScanned and the item list, which the property attributes do
        // not cover.
        OnPropertyChanged(nameof(TotalText));
    }

    /// <summary>量好一项、或者里面有一个被勾上/取消了，重算这一组的数字。</summary>
    internal void NotifyItemChanged()
    {
        Recalculate();
        _changed();
    }

    /// <summary>
    /// Does not change the items' own check states; it only recounts what they add up to.
    /// </summary>
    partial void OnIsCheckedChanged(bool value)
    {
        Recalculate();
        _changed();
    }
}

/// <summary>组里的一个类目。自己有没有量、占多大，是不是有提醒，都在这里。</summary>
public sealed partial class CacheItemViewModel : ObservableObject
{
    private readonly CacheGroupViewModel _group;

    /// <summary>
    /// The starting check state comes from the category default.
    /// </summary>
    public CacheItemViewModel(CacheGroupViewModel group, CacheItem item)
    {
        _group = group;
        Item = item;
        _isChecked = item.Category.SelectedByDefault;
    }

    public CacheItem Item { get; }

    public string Title => Item.Category.Title;

    public string WhatItIs => Item.Category.WhatItIs;

    public string AfterDelete => "删掉后：" + Item.Category.AfterDelete;

    public bool IsCaution => Item.Category.Risk == CacheRisk.Caution;

    /// <summary>这个类目涉及的具体路径，一行一个。</summary>
    public string PathsText => string.Join(Environment.NewLine, Item.Paths);

    /// <summary>清目录里的内容那种，告诉你它长在哪儿，免得以为整个文件夹都没了。</summary>
    public bool ShowLocation => Item.Category.ClearContentsOnly;

    public string LocationText => "位置：" + string.Join("；", Item.Paths);

    public bool HasWarning => !string.IsNullOrEmpty(Warning);

    [ObservableProperty]
    private bool _isChecked;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasWarning))]
    private string? _warning;

    [ObservableProperty]
    private string _sizeText = "计算中…";

    /// <summary>放不进回收站的要提前说，语气跟"跳过了"一致、都是这一类。</summary>
    public void ApplyRecycleCheck(IRecycleBin recycleBin)
    {
        // Only measured items that remove exactly one whole path are checked; items that only
        // clear a folder's contents are left alone.
        if (!Item.IsMeasured || Item.Category.ClearContentsOnly || Item.Paths.Count != 1)
        {
            return;
        }

        string? problem;
        try
        {
            problem = recycleBin.CheckCanRecycle(Item.Paths[0], Item.SizeBytes);
        }
        catch
        {
            // 回收站本来就是个附加保护：它自己查崩了，不能因为这一步把整批缓存的清理和报告都搅掉。
            problem = null;
        }

        // Running this again clears an earlier warning if the check now passes, but it does not
        // tick the item again.
        Warning = problem is null ? null : "清理时会跳过：" + problem;
        // Setting IsChecked to false runs OnIsCheckedChanged, so the group's selected bytes drop
        // straight away.
        if (problem is not null && IsChecked)
        {
            // 勾着又会被跳过，计划里看着像要清、点完才知道没动。这里悄悄取消。
            IsChecked = false;
        }
    }

    public bool IsMeasured => Item.IsMeasured;

    /// <summary>
    /// IsMeasured reads straight from Item and raises no notification of its own, so its change is
    /// raised here. This does not recalculate the group.
    /// </summary>
    public void RefreshSize()
    {
        SizeText = Item.IsMeasured ? ByteSize.Format(Item.SizeBytes) : "计算中…";
        OnPropertyChanged(nameof(IsMeasured));
    }

    /// <summary>
    /// Only the text changes; IsMeasured stays false, so the item stays out of every sum.
    /// </summary>
    public void MarkNotMeasured() => SizeText = "没算完";

    partial void OnIsCheckedChanged(bool value) => _group.NotifyItemChanged();
}
