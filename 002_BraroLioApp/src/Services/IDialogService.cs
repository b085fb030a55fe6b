using BraroLio.App.ViewModels;

namespace BraroLio.App.Services;

/// <summary>
/// 系统对话框抽象（选文件夹 / 选文件 / 保存文件）与取文本 prompt 窗口。
/// </summary>
public interface IDialogService
{
    /// <summary>选文件夹（允许多选）。</summary>
    IReadOnlyList<string> PickFolders(string title);

    /// <summary>确认对话框。用户点确定返回 true，点取消或关闭返回 false。</summary>
    System.Threading.Tasks.Task<bool> ConfirmAsync(string title, object message,
        string primaryText, string closeText = "取消");

    /// <summary>危险确认：要求勾选才能继续。勾选并点确认返回 true，未勾选或取消返回 false。</summary>
    System.Threading.Tasks.Task<bool> ConfirmDangerAsync(string title, string message,
        string primaryText, string checkText);

    /// <summary>通用两按钮选择。primary=主按钮文本，secondary=次按钮文本，closeText=取消按钮文本。</summary>
    System.Threading.Tasks.Task<DialogChoice> ChooseAsync(string title, string message,
        string primaryText, string secondaryText, string closeText = "取消");

    /// <summary>弹取文本窗；用户取消返回 null。</summary>
    System.Threading.Tasks.Task<string?> AskTextAsync(string title, string hint, string? initial,
        string? placeholder, string primaryText, Func<string, string>? validate);

    /// <summary>用系统浏览器打开 URL。</summary>
    void OpenUrl(string url);

    /// <summary>用资源管理器打开文件夹；成功返回 true。</summary>
    bool OpenFolder(string path);

    /// <summary>打开系统回收站。</summary>
    void OpenRecycleBin();

    /// <summary>选文件（允许多选）。</summary>
    IReadOnlyList<string> PickFiles(string title, string filter, bool multiselect = true);

    /// <summary>在资源管理器中选中文件；成功返回 true。</summary>
    bool Reveal(string path);

    /// <summary>复制纯文本到系统剪贴板。</summary>
    bool CopyText(string text);

    /// <summary>弹保存文件对话框；取消返回 null。</summary>
    string? PickSaveFile(string title, string filter, string fileName);

    /// <summary>弹「开源署名」窗口；返回要查看的许可正文，否则 null。</summary>
    System.Threading.Tasks.Task<string?> ShowCreditsAsync(CreditsViewModel credits);

    /// <summary>更新后「有什么新变化」窗口。</summary>
    System.Threading.Tasks.Task<bool> ShowWhatsNewAsync(WhatsNewDialogModel model);

    /// <summary>强制更新阻断：仅"退出"与"前往应用市场"。</summary>
    System.Threading.Tasks.Task<ForceUpdateAction> ShowForceUpdateAsync(ForceUpdateDialogModel model);

    /// <summary>「反馈问题」：弹表单；成功提交返回 true。</summary>
    System.Threading.Tasks.Task<bool> ShowFeedbackAsync(FeedbackDialogViewModel model);
}
