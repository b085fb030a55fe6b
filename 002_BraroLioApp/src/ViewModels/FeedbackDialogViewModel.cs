/*
 * Backs a feedback dialog: the constructor seeds type, title, content and an optional diagnostic
 * summary, clamping each one, while generated observable properties keep the label, placeholders,
 * button text and submit availability in step. SubmitAsync validates the trimmed text and enforces
 * a 30-second cooldown held in a static field that every instance in the process shares. It then
 * merges content, summary and contact into one body and sends it through the remote content
 * service. An error_rule submission rejected with a message mentioning feedback_type is resent
 * once as a bug. Success records the time, tracks usage, sets Submitted and raises CloseRequested,
 * while failures only set ErrorMessage.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroLio.Core.Services;

namespace BraroLio.App.ViewModels;

/// <summary>
/// 反馈弹窗：类型 + 标题 + 内容 + 可选联系方式，经 <see cref="RemoteContentService"/> 提交到反馈服务。
/// 支持两类场景：
/// 1) 用户在设置页主动点「意见反馈」打开，手动填写说明。
/// 2) 附带客户端自动收集的脱敏诊断摘要时，可不填说明，直接以摘要一键提交。
/// </summary>
public sealed partial class FeedbackDialogViewModel : ObservableObject
{
    /// <summary>
    /// The constructor clamps title and content to these limits, and SubmitAsync clamps title and
    /// contact; MinContentLength is enforced only when no summary is attached.
    /// </summary>
    public const int MaxTitleLength = 80;
    public const int MinContentLength = 5;
    public const int MaxContentLength = 3000;
    public const int MaxContactLength = 80;

    // 提交冷却（防刷）。仅在本次启动内跨实例生效，进程退出即清零。
    private static readonly TimeSpan SubmitCooldown = TimeSpan.FromSeconds(30);
    /// <summary>
    /// This stays null until the first successful submit; because it is static, a freshly opened
    /// dialog still honours a cooldown started by an earlier one.
    /// </summary>
    private static DateTimeOffset? s_lastSubmitUtc;

    private readonly RemoteContentService _remoteContent;
    private readonly FeatureUsageTracker _usage;

    /// <summary>
    /// Value is the string sent as FeedbackType; the constructor falls back to "suggestion" when
    /// the initial type matches none of these.
    /// </summary>
    public IReadOnlyList<FeedbackTypeOption> TypeOptions { get; } = new[]
    {
        new FeedbackTypeOption("bug", "问题反馈"),
        new FeedbackTypeOption("suggestion", "功能建议"),
        new FeedbackTypeOption("error_rule", "补充报错规则"),
        new FeedbackTypeOption("question", "使用咨询"),
        new FeedbackTypeOption("other", "其他反馈"),
    };

    /// <summary>
    /// Both placeholders switch on this value, so they are re-raised whenever it changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TitlePlaceholder), nameof(ContentPlaceholder))]
    private string _feedbackType = "suggestion";

    [ObservableProperty]
    private string _title = string.Empty;

    /// <summary>
    /// SubmitCommand re-queries CanSubmit on every edit, so the button enables and disables as the
    /// user types.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ContentLengthText), nameof(CanSubmit), nameof(SubmitButtonText)), NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
    private string _content = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanSubmit), nameof(ContentLabelText), nameof(SubmitButtonText)), NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
    private bool _includeAutoContext;

    [ObservableProperty]
    private string _contact = string.Empty;

    /// <summary>
    /// While true, CanSubmit and CanEdit are both false, which disables the command and the inputs
    /// for the duration of the request.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanSubmit), nameof(CanEdit), nameof(SubmitButtonText)), NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
    private bool _isSubmitting;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))]
    private string _errorMessage = string.Empty;

    public FeedbackDialogViewModel(
        RemoteContentService remoteContent,
        FeatureUsageTracker usage,
        string initialType = "suggestion",
        string initialTitle = "",
        string initialContent = "",
        string? autoContext = null)
    {
        _remoteContent = remoteContent;
        _usage = usage;
        // An unknown or null initial type falls back to "suggestion" rather than leaving a value
        // that no option can display.
        _feedbackType = TypeOptions.Any(x => x.Value == initialType) ? initialType : "suggestion";
        // A null title becomes empty, then it is trimmed and cut; for example, a 95-character
        // title keeps only its first 80.
        _title = (initialTitle ?? string.Empty).Trim();
        if (_title.Length > MaxTitleLength)
        {
            _title = _title[..MaxTitleLength];
        }

        _content = (initialContent ?? string.Empty).Trim();
        if (_content.Length > MaxContentLength)
        {
            // Over-long initial content is cut silently here, whereas SubmitAsync rejects content
            // that exceeds the limit.
            _content = _content[..MaxContentLength];
        }

        AutoContext = (autoContext ?? string.Empty).Trim();
        // The summary is preselected whenever one was supplied, which enables the one-click submit
        // straight away.
        _includeAutoContext = !string.IsNullOrWhiteSpace(AutoContext);
    }

    /// <summary>客户端自动收集的脱敏诊断摘要（只读）。由界面直接绑定展示。</summary>
    public string? AutoContext { get; }

    public bool HasAutoContext => !string.IsNullOrWhiteSpace(AutoContext);

    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);

    /// <summary>是否已成功提交；提交成功后调用方关闭窗口。</summary>
    public bool Submitted { get; private set; }

    public bool CanEdit => !IsSubmitting;

    /// <summary>
    /// This deliberately skips the minimum-length rule: content "abc" with no summary enables the
    /// button, and SubmitAsync then reports the 5-character error.
    /// </summary>
    public bool CanSubmit
        => !IsSubmitting && (!string.IsNullOrWhiteSpace(Content)
            || (HasAutoContext && IncludeAutoContext));

    public string ContentLabelText => (HasAutoContext && IncludeAutoContext)
        ? "补充说明或改进建议（选填，不写也能直接一键提交）"
        : "详细说明或改进建议（必填，至少 5 个字）";

    public string SubmitButtonText => IsSubmitting
        ? "正在提交…"
        : (HasAutoContext && IncludeAutoContext && string.IsNullOrWhiteSpace(Content)
            ? "一键提交反馈" : "提交反馈");

    /// <summary>
    /// The trimmed length is counted, so surrounding spaces never count toward the 3000 limit.
    /// </summary>
    public string ContentLengthText => $"{Content.Trim().Length} / {MaxContentLength}";

    public string TitlePlaceholder => FeedbackType switch
    {
        "error_rule" => "一句话概括这条报错，例如：UE5.4 打包提示 ExitCode=25",
        "bug" => "简单概括遇到的问题（选填）",
        "question" => "想咨询的问题（选填）",
        _ => "用一句话概括你的建议或想法（选填）",
    };

    public string ContentPlaceholder => FeedbackType switch
    {
        "error_rule" => "请粘贴关键报错信息，并说明遇到时的操作场景（至少 5 个字）",
        "bug" => "请描述遇到了什么问题、如何操作出现的，以及 Unity / UE 版本（至少 5 个字）",
        _ => "请具体写下你的想法或需要补充的说明（至少 5 个字）",
    };

    /// <summary>
    /// This is raised by Cancel and after a successful submit; the view is expected to close the
    /// window.
    /// </summary>
    public event Action? CloseRequested;

    [RelayCommand]
    private void Cancel()
    {
        // Cancel is ignored while a request is in flight, so the dialog cannot close mid-submit.
        if (!IsSubmitting)
        {
            CloseRequested?.Invoke();
        }
    }

    [RelayCommand(CanExecute = nameof(CanSubmit))]
    private async Task SubmitAsync()
    {
        // The previous error is cleared first, so a stale message does not survive a new attempt.
        ErrorMessage = string.Empty;
        var trimmedContent = Content.Trim();
        var trimmedTitle = Title.Trim();

        // 选择附带自动摘要（一键反馈场景）时不强制手填说明；否则必须写够最少字数。
        var hasAuto = HasAutoContext && IncludeAutoContext;
        if (!hasAuto && trimmedContent.Length < MinContentLength)
        {
            ErrorMessage = $"详细说明至少写 {MinContentLength} 个字，方便我们了解具体情况。";
            return;
        }

        if (trimmedContent.Length > MaxContentLength)
        {
            ErrorMessage = $"详细说明不能超过 {MaxContentLength} 字，请精简后再试。";
            return;
        }

        var now = DateTimeOffset.UtcNow;
        // The cooldown is checked after validation, so text errors are reported first. Example:
        // with the last submit 12.3 s ago, 17.7 s remain, which Ceiling turns into 18, and
        // Math.Max keeps the value at least 1.
        if (s_lastSubmitUtc is { } lastUtc && now - lastUtc < SubmitCooldown)
        {
            var waitSec = Math.Max(1, (int)Math.Ceiling((SubmitCooldown - (now - lastUtc)).TotalSeconds));
            ErrorMessage = $"刚提交过一条反馈，请 {waitSec} 秒后再试。";
            return;
        }

        // The Title setter has no length limit, so the title is clamped again here.
        if (trimmedTitle.Length > MaxTitleLength)
        {
            trimmedTitle = trimmedTitle[..MaxTitleLength];
        }

        var trimmedContact = Contact.Trim();
        if (trimmedContact.Length > MaxContactLength)
        {
            trimmedContact = trimmedContact[..MaxContactLength];
        }

        // 拼接服务器可读的说明：用户手填 + 可选的脱敏诊断摘要 + 联系方式。
        // 兜底裁剪到 5000 字。
        var combined = new List<string>();
        // Example: with blank content and the summary included, the body becomes the placeholder
        // sentence, then the summary block, then the contact line if any, joined by blank lines.
        if (trimmedContent.Length > 0)
        {
            combined.Add(trimmedContent);
        }
        else if (hasAuto)
        {
            combined.Add("（用户使用一键反馈提交，附带以下自动收集的操作摘要）");
        }

        if (hasAuto)
        {
            combined.Add("[自动收集的脱敏诊断摘要]\n" + AutoContext);
        }

        if (trimmedContact.Length > 0)
        {
            combined.Add("[联系方式] " + trimmedContact);
        }

        var finalContent = string.Join("\n\n", combined);
        // The 5000 cap leaves room beyond the 3000-character content for the summary and contact;
        // since contact is appended last, it is the first part to be cut off.
        if (finalContent.Length > 5000)
        {
            finalContent = finalContent[..5000];
        }

        // This is set before any await so the command and the inputs lock, and the finally block
        // always unlocks them.
        IsSubmitting = true;
        try
        {
            var installId = FeatureUsageTracker.GetOrCreateInstallId();
            var request = new RemoteFeedbackRequest
            {
                InstallId = installId,
                FeedbackType = FeedbackType,
                Title = trimmedTitle,
                Content = finalContent,
                AppVersion = App.AppVersion,
            };
            try
            {
                // ConfigureAwait(true) resumes on the captured context, so the later property
                // changes and CloseRequested run on the UI thread.
                await _remoteContent.SubmitFeedbackAsync(request).ConfigureAwait(true);
            }
            catch (RemoteFeedbackException requestFailed) when (FeedbackType == "error_rule"
                && requestFailed.Message.Contains("feedback_type", StringComparison.OrdinalIgnoreCase))
            {
                // A retry happens only for error_rule when the error mentions feedback_type. The
                // same request goes out as a bug with a prefixed title clamped to 80 characters,
                // and a second failure falls through to the outer catch blocks.
                var fallbackTitle = string.IsNullOrWhiteSpace(trimmedTitle)
                    ? "[补充报错规则]"
                    : $"[补充报错规则] {trimmedTitle}";
                if (fallbackTitle.Length > MaxTitleLength)
                {
                    fallbackTitle = fallbackTitle[..MaxTitleLength];
                }

                request.FeedbackType = "bug";
                request.Title = fallbackTitle;
                await _remoteContent.SubmitFeedbackAsync(request).ConfigureAwait(true);
            }

            // 仅在云端确认已收到后，本轮进程内启用冷却（失败不应触发冷却）。
            s_lastSubmitUtc = DateTimeOffset.UtcNow;
            // The cooldown timestamp is set only after a successful send, so failed attempts can
            // be retried immediately.
            _usage.TrackRun("feedback", "ok");
            Submitted = true;
            CloseRequested?.Invoke();
        }
        catch (RemoteFeedbackException ex)
        {
            _usage.TrackRun("feedback", "fail");
            // A feedback_type rejection becomes a hint to switch types; any other service message
            // is shown verbatim.
            ErrorMessage = ex.Message.Contains("feedback_type", StringComparison.OrdinalIgnoreCase)
                ? "服务器暂不支持当前反馈类型，请切换为“问题反馈”或“功能建议”后再试。"
                : ex.Message;
        }
        catch
        {
            // Any other exception maps to a generic network message and leaves the cooldown
            // untouched.
            _usage.TrackRun("feedback", "fail");
            ErrorMessage = "暂时无法提交，请检查网络后再试，或直接发邮件至 support@feedback-desk.example。";
        }
        finally
        {
            IsSubmitting = false;
        }
    }

    /// <summary>
    /// Changing type or content clears a shown error, so an outdated message does not linger while
    /// the user corrects input.
    /// </summary>
    partial void OnFeedbackTypeChanged(string value)
    {
        if (HasError)
        {
            ErrorMessage = string.Empty;
        }
    }

    partial void OnContentChanged(string value)
    {
        if (HasError)
        {
            ErrorMessage = string.Empty;
        }
    }
}
