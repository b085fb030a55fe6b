/*
 * Builds the credits preview for one list and works out, alongside it, which assets are
 * non-commercial and which still lack a licence or a required author. The constructor ranks the
 * entries with CreditsBuilder.Order, derives every fixed summary from that ranking, and builds the
 * first text in English. Changing the language rebuilds the text from the raw entries and clears
 * the status. Copy and Save report their outcome through SetStatus. OpenAsset stores the chosen
 * card id and then raises CloseRequested, so the window can read the id once the panel closes.
 */
using System.IO;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroLio.App.Services;
using BraroLio.Core.Library;

namespace BraroLio.App.ViewModels;

/// <summary>名单页上一条「要补」：素材名和缺什么；点击只把 CardId 交回窗口跳到素材。</summary>
public sealed record CreditsFixItem(string CardId, string Title, string Problem)
{
    public override string ToString() => $"{Title}，{Problem}";
}

/// <summary>
/// 批量复制制作人员名单：预览 + 复制到剪贴板 / 存成文本文件。
/// 顺手把两件事捎带着算掉：这份名单里有几个素材不能商用，以及哪几个素材
/// 没记许可证 / 要署名却没填作者。
/// </summary>
public sealed partial class CreditsViewModel : ObservableObject
{
    private readonly IReadOnlyList<CreditsEntry> _entries;
    private readonly IDialogService _dialogs;

    public const string FixHint = "名单里照样列出，没记的许可证写“未知”。点名字到“我的素材”选中它，在详情的「许可证」里补上。";

    public CreditsViewModel(string listName, IReadOnlyList<CreditsEntry> entries, IDialogService dialogs)
    {
        ListName = listName;
        _entries = entries;
        _dialogs = dialogs;

        // The counts, the fixes and IsEmpty all come from this ordered result, not from the raw
        // entries.
        var ordered = CreditsBuilder.Order(entries);
        NonCommercialNames = string.Join("、", ordered.Where(e => e.IsNonCommercial).Select(e => e.Title.Trim()));
        NonCommercialCount = ordered.Count(e => e.IsNonCommercial);
        Fixes = ordered.Where(e => e.IsUnknown || e.MissingAuthor)
            .Select(e => new CreditsFixItem(e.CardId, e.Title.Trim(), e.IsUnknown ? "没记许可证" : "要署名，还没填作者"))
            .ToList();
        var own = entries.Count(e => e.IsOwn);
        // Own items are counted on the raw entries, formatted with N0: for example, 1234 renders
        // as "1,234". A zero count leaves an empty string, which makes HasOwnNote false.
        OwnNote = own == 0 ? "" : $"自己做的 / 买断的 {own:N0} 个素材不用写进名单，没有列出来。";

        IsEmpty = ordered.Count == 0;
        // Separates a list with no entries from one whose ordering produced nothing.
        EmptyText = entries.Count == 0
            ? "这个清单里还没有素材。"
            : "清单里都是自己做的 / 买断的素材，不用写进制作人员名单。";
        CountText = $"{ordered.Count:N0} 个素材";
        // The field default of true does not run OnIsEnglishChanged, so the constructor has to
        // build the initial English text here.
        Text = CreditsBuilder.Build(entries, CreditsLanguage.English);
    }

    public string ListName { get; }
    public string NonCommercialNames { get; }
    public int NonCommercialCount { get; }
    public bool HasNonCommercial => NonCommercialCount > 0;
    public string NonCommercialTitle => $"{NonCommercialCount:N0} 个素材不能用在商业项目里";

    public IReadOnlyList<CreditsFixItem> Fixes { get; }
    public bool HasFixes => Fixes.Count > 0;
    public string FixTitle => $"{Fixes.Count:N0} 个素材还没记全";

    public string OwnNote { get; }
    public bool HasOwnNote => OwnNote.Length > 0;

    public bool IsEmpty { get; }
    public bool HasText => !IsEmpty;
    public string EmptyText { get; }
    public string CountText { get; }

    /// <summary>
    /// Setting this sets IsEnglish, which raises the IsChinese notification and rebuilds the text.
    /// </summary>
    public bool IsChinese { get => !IsEnglish; set => IsEnglish = !value; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsChinese))]
    private bool _isEnglish = true;

    [ObservableProperty] private string _text = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatus))]
    private string _statusText = "";

    [ObservableProperty] private bool _isStatusError;

    public bool HasStatus => StatusText.Length > 0;

    /// <summary>窗口接手（收起滑出层再跳到这个素材）；省着 ViewModel 认识具体窗口。</summary>
    public string? JumpToCardId { get; private set; }
    public event Action? CloseRequested;

    partial void OnIsEnglishChanged(bool value)
    {
        Text = CreditsBuilder.Build(_entries, value ? CreditsLanguage.English : CreditsLanguage.Chinese);
        StatusText = ""; // 改语言时老的回音不跟着留
    }

    [RelayCommand]
    private void Copy()
    {
        if (IsEmpty)
            return;
        // CopyText reports success as a bool, and false becomes an error status.
        var copied = _dialogs.CopyText(Text);
        SetStatus(copied ? "已复制，可以粘贴到游戏的制作人员名单里。" : "没能复制：剪贴板正被别的程序占用，再点一次试试。", !copied);
    }

    [RelayCommand]
    private void Save()
    {
        if (IsEmpty)
            return;
        var path = _dialogs.PickSaveFile("存成文本", "文本文件|*.txt", SafeFileName($"Credits - {ListName}.txt"));
        // A null path means the picker was cancelled, so no status is shown.
        if (path is null)
            return;
        try
        {
            // Writes UTF-8 with a byte order mark.
            File.WriteAllText(path, Text, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            SetStatus($"已存到“{Path.GetFileName(path)}”。", false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SetStatus($"没能保存：{ex.Message}", true);
        }
    }

    [RelayCommand]
    private void OpenAsset(CreditsFixItem item)
    {
        if (item is null)
            return;
        // Set before the event fires, so the handler can already read the id.
        JumpToCardId = item.CardId;
        CloseRequested?.Invoke();
    }

    private void SetStatus(string text, bool error)
    {
        // The flag is set first so it is already correct when the StatusText change notifies
        // HasStatus.
        IsStatusError = error;
        StatusText = text;
    }

    /// <summary>清单名拼成文件名，把不能进文件名的字符换成下划线。</summary>
    private static string SafeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each character is replaced one for one: "Credits - A/B.txt" becomes "Credits - A_B.txt",
        // and the dot is kept.
        return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }
}
