/*
 * Supplies the app's dialog and shell services on WPF: folder, file and save pickers, modal
 * confirm, choice and text-input boxes built on the Wpf.Ui MessageBox, and shell actions such as
 * opening URLs and folders, revealing items and opening the recycle bin. Every MessageBox is shown
 * through ShowModalAsync, which adds the accent border and dims the owner while the box is open.
 * Dialogs that gate their primary button find it after Loaded by searching the visual tree for a
 * Button whose content equals the primary text, then switch IsEnabled from validation state or a
 * checkbox. The static notice and problem helpers can close their box and then start the feedback
 * flow once the modal has returned.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BraroLio.App.Controls;
using BraroLio.App.ViewModels;
using BraroLio.App.ViewModels.Pages;
using BraroLio.Core.Projects;
using BraroLio.Core.Services;
using Microsoft.Win32;
using Wpf.Ui.Controls;

using Button = System.Windows.Controls.Button;
using FButton = Wpf.Ui.Controls.Button;
using MessageBox = Wpf.Ui.Controls.MessageBox;
using MessageBoxResult = Wpf.Ui.Controls.MessageBoxResult;
using TextBlock = System.Windows.Controls.TextBlock;
using TextBox = Wpf.Ui.Controls.TextBox;

namespace BraroLio.App.Services;

/// <summary>
/// Holds no fields; each call builds its own controls and closure state, so one call never affects
/// another.
/// </summary>
public sealed class DialogService : IDialogService
{

    public IReadOnlyList<string> PickFolders(string title)
    {
        OpenFolderDialog dialog = new()
        {
            Title = title,
            Multiselect = true
        };
        // A cancelled dialog gives an empty list, never null, so callers can iterate the result
        // directly.
        return dialog.ShowDialog() == true ? dialog.FolderNames : Array.Empty<string>();
    }

    /// <summary>
    /// String messages are wrapped by DialogText.Build at 440 wide; any other object is used as the
    /// content as it is.
    /// </summary>
    public async Task<bool> ConfirmAsync(string title, object message, string primaryText, string closeText = "取消")
    {
        MessageBox box = new()
        {
            Title = title,
            Content = message is string s ? DialogText.Build(s, 440) : message,
            PrimaryButtonText = primaryText,
            PrimaryButtonAppearance = ControlAppearance.Primary,
            CloseButtonText = closeText,
            Owner = Application.Current?.MainWindow
        };
        if (box.Owner != null) box.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The box is 500 wide for plain text and 580 for custom content, and MaxWidth is pinned to
        // the same value so content cannot widen it.
        box.Width = box.MaxWidth = message is string ? 500 : 580;

        // When the content can validate itself, the primary button follows CanConfirm while the
        // box is open, and the result checks CanConfirm again, so a Primary result with CanConfirm
        // false still returns false.
        if (message is IConfirmationValidatable validatable)
        {
            Button? primary = null;
            void Sync(object? _, EventArgs __) { if (primary != null) primary.IsEnabled = validatable.CanConfirm; }
            // The MessageBox buttons only exist in the visual tree after Loaded, so the primary
            // button is looked up there and Sync does nothing until then.
            box.Loaded += (_, _) => { primary = FindButton(box, primaryText); if (primary != null) primary.IsEnabled = validatable.CanConfirm; };
            validatable.CanConfirmChanged += Sync;
            try
            {
                return await ShowModalAsync(box) == MessageBoxResult.Primary && validatable.CanConfirm;
            }
            finally
            {
                // The handler is removed in finally so the content object keeps no reference to
                // this closed box, even if showing throws.
                validatable.CanConfirmChanged -= Sync;
            }
        }

        var result = await ShowModalAsync(box);
        return result == MessageBoxResult.Primary;
    }

    /// <summary>
    /// The primary action stays disabled until the user ticks the checkbox, and it uses the Danger
    /// appearance.
    /// </summary>
    public async Task<bool> ConfirmDangerAsync(string title, string message, string primaryText, string checkText)
    {
        CheckBox check = new()
        {
            Content = checkText,
            Margin = new Thickness(0, 16, 0, 0)
        };
        StackPanel panel = new()
        {
            Children =
            {
                DialogText.Build(message, 440),
                check
            }
        };

        MessageBox box = new()
        {
            Title = title,
            Content = panel,
            PrimaryButtonText = primaryText,
            PrimaryButtonAppearance = ControlAppearance.Danger,
            CloseButtonText = BraroLio.Core.Copy.UiText.Cancel,
            Owner = Application.Current?.MainWindow,
        };
        if (box.Owner != null) box.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        box.Width = box.MaxWidth = 500;
        Button? primary = null;
        box.Loaded += (_, _) =>
        {
            primary = FindButton(box, primaryText);
            // The primary button starts disabled when the box loads, whatever the checkbox state,
            // so the user must tick it while the box is open.
            if (primary != null) primary.IsEnabled = false;
        };
        check.Checked += (_, _) =>
        {
            if (primary != null) primary.IsEnabled = true;
        };
        check.Unchecked += (_, _) =>
        {
            if (primary != null) primary.IsEnabled = false;
        };

        var result = await ShowModalAsync(box);
        // Both conditions are required: choosing Primary while the box is unticked returns false.
        return result == MessageBoxResult.Primary && check.IsChecked == true;
    }

    /// <summary>
    /// Searches the visual tree depth-first, checking each child before its own children, and
    /// returns the first Button whose Content equals text, or null if none matches. If two buttons
    /// share the same text, the one met first in tree order wins.
    /// </summary>
    private static Button? FindButton(DependencyObject root, string text)
    {
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            if (child is Button button && Equals(button.Content, text)) return button;
            var found = FindButton(child, text);
            if (found != null) return found;
        }
        return null;
    }

    public async Task<DialogChoice> ChooseAsync(string title, string message, string primaryText, string secondaryText, string closeText = "取消")
    {
        MessageBox box = new()
        {
            Title = title,
            Content = DialogText.Build(message, 440),
            PrimaryButtonText = primaryText,
            PrimaryButtonAppearance = ControlAppearance.Primary,  // 主动作填色（D2：主操作恰一个，强调色）
            SecondaryButtonText = secondaryText,
            IsSecondaryButtonEnabled = true,
            CloseButtonText = closeText,
            Owner = Application.Current?.MainWindow
        };
        if (box.Owner != null)
        {
            box.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        box.Width = box.MaxWidth = 560;

        var result = await ShowModalAsync(box);
        // Any result other than Primary or Secondary, including the close button or closing the
        // window, maps to Cancel.
        return result switch
        {
            MessageBoxResult.Primary => DialogChoice.Primary,
            MessageBoxResult.Secondary => DialogChoice.Secondary,
            _ => DialogChoice.Cancel
        };
    }

    /// <summary>
    /// validate returns null when the text is acceptable and an error message otherwise. The result
    /// is the trimmed text, or null on cancel or invalid input.
    /// </summary>
    public async Task<string?> AskTextAsync(
        string title,
        string hint,
        string initial,
        string placeholder,
        string primaryText,
        Func<string, string?> validate)
    {
        var input = new TextBox
        {
            Text = initial,
            PlaceholderText = placeholder,
            ClearButtonEnabled = false
        };
        // The input has no visible label, so the dialog title serves as its accessible name.
        AutomationProperties.SetName(input, title);

        var error = new TextBlock
        {
            Margin = new Thickness(2, 6, 0, 0),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Hidden
        };
        error.SetResourceReference(TextBlock.ForegroundProperty, "StatusDangerBrush");

        StackPanel panel = new() { Width = 440 };
        // An empty hint adds no element, and the input becomes the first row.
        if (hint.Length > 0)
        {
            var hintEl = DialogText.Build(hint, 440);
            hintEl.Margin = new Thickness(0, 0, 0, 12);
            panel.Children.Add(hintEl);
        }
        panel.Children.Add(input);
        panel.Children.Add(error);

        MessageBox box = new()
        {
            Title = title,
            Content = panel,
            PrimaryButtonText = primaryText,
            PrimaryButtonAppearance = ControlAppearance.Primary,  // 主动作填色（D2）
            CloseButtonText = BraroLio.Core.Copy.UiText.Cancel,
            Owner = Application.Current?.MainWindow
        };
        if (box.Owner != null)
        {
            box.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        Button? primary = null;
        // Stays false until the first TextChanged, so a dialog that opens with empty invalid text
        // does not show an error at once.
        bool touched = false;
        void Sync()
        {
            var message = validate(input.Text);
            if (primary != null) primary.IsEnabled = message == null;
            // Example: initial text "" that fails validation gives a disabled button and a hidden
            // error; after the user types and then deletes, touched is true and the error is
            // shown.
            var showError = message != null && (touched || input.Text.Length > 0);
            error.Text = message ?? "";
            error.Visibility = showError ? Visibility.Visible : Visibility.Hidden;
        }
        input.TextChanged += (_, _) => { touched = true; Sync(); };
        // Enter presses the primary button through its automation Invoke pattern, which acts like
        // a click and closes the box with Primary; when the button is disabled, the key is not
        // handled here.
        input.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && primary != null && primary.IsEnabled)
            {
                e.Handled = true;
                if (new ButtonAutomationPeer(primary).GetPattern(PatternInterface.Invoke) is IInvokeProvider invoke)
                {
                    invoke.Invoke();
                }
            }
        };
        // Runs Sync once on load so the button and error state match the initial text before the
        // user types anything.
        box.Loaded += (_, _) =>
        {
            primary = FindButton(box, primaryText);
            Sync();
            input.Focus();
            input.SelectAll();
        };

        box.Width = box.MaxWidth = 500;
        var result = await ShowModalAsync(box);
        var text = result == MessageBoxResult.Primary ? input.Text : null;
        // The text is validated again after the box closes, and validate sees the untrimmed text
        // while the caller gets the trimmed text.
        return text != null && validate(input.Text) == null ? input.Text.Trim() : null;
    }

    // 模态对话框背景压黑：经 ModalBackdrop 压暗调用方窗口，对话框关闭后恢复；Owner 为空时不压暗。
    private static async Task<MessageBoxResult> ShowModalAsync(MessageBox box)
    {
        // The accent border is applied before showing; the dim handle below is disposed when the
        // method returns, after the awaited result.
        ModalBackdrop.ApplyAccentBorder(box);
        using IDisposable? dim = box.Owner != null ? ModalBackdrop.Enter() : null;
        return await box.ShowDialogAsync(true);
    }

    public void OpenUrl(string url)
    {
        // URLs that SafeUrlPolicy does not accept are dropped silently, and only the normalized
        // form is launched.
        if (!SafeUrlPolicy.TryNormalizeExternalUrl(url, out string normalized)) return;
        try
        {
            using Process? process = Process.Start(new ProcessStartInfo(normalized)
            {
                UseShellExecute = true
            });
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The item ID list returned by ILCreateFromPathW is allocated by the shell and must be
    /// released with ILFree.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr ILCreateFromPathW(string path);

    [DllImport("shell32.dll")]
    private static extern int SHOpenFolderAndSelectItems(IntPtr child, uint count, IntPtr children, uint flags);

    [DllImport("shell32.dll")]
    private static extern void ILFree(IntPtr pidl);

    /// <summary>
    /// Opens the item's parent folder in the shell with the item selected. A non-negative HRESULT
    /// counts as success; a failed conversion, a failed call or any exception gives false.
    /// </summary>
    private static bool RevealInShell(string path)
    {
        IntPtr pidl = IntPtr.Zero;
        try
        {
            pidl = ILCreateFromPathW(path);
            if (pidl == IntPtr.Zero) return false;
            return SHOpenFolderAndSelectItems(pidl, 0, IntPtr.Zero, 0) >= 0;
        }
        catch
        {
            return false;
        }
        finally
        {
            // Frees the item ID list on every path, including early returns and exceptions.
            if (pidl != IntPtr.Zero) ILFree(pidl);
        }
    }
    /// <summary>
    /// Returns false for blank input, a path that does not resolve, or a folder that does not
    /// exist; true means the process was started, not that a window appeared.
    /// </summary>
    public bool OpenFolder(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            string full = System.IO.Path.GetFullPath(path.Trim());
            if (!System.IO.Directory.Exists(full)) return false;
            using Process? process = Process.Start(new ProcessStartInfo(
                BraroLio.Core.Copy.UiText.ExplorerExe)
            {
                ArgumentList = { full },
                UseShellExecute = false
            });
            return true;
        }
        catch
        {
            return false;
        }
    }

    public IReadOnlyList<string> PickFiles(string title, string filter, bool multiselect = true)
    {
        OpenFileDialog dialog = new()
        {
            Title = title,
            Filter = filter,
            Multiselect = multiselect,
            CheckFileExists = true
        };
        // CheckFileExists makes the dialog reject names that do not exist; a cancel gives an empty
        // list.
        return dialog.ShowDialog() == true ? dialog.FileNames : Array.Empty<string>();
    }

    /// <summary>
    /// Accepts an existing file or folder, tries shell selection first and, if that fails, opens
    /// the folder itself or the folder that contains the file.
    /// </summary>
    public bool Reveal(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        string full;
        try
        {
            full = System.IO.Path.GetFullPath(path.Trim());
        }
        catch
        {
            return false;
        }

        if (!System.IO.File.Exists(full) && !System.IO.Directory.Exists(full)) return false;
        if (RevealInShell(full)) return true;
        // Example: an existing "C:\a\b.txt" that the shell cannot select falls back to opening
        // "C:\a".
        string? dir = System.IO.Directory.Exists(full) ? full : System.IO.Path.GetDirectoryName(full);
        // A null or empty containing directory gives false instead of opening anything.
        return !string.IsNullOrEmpty(dir) && OpenFolder(dir);
    }

    public bool CopyText(string text)
    {
        try
        {
            Clipboard.SetText(text);
            return true;
        }
        catch
        {
            // Any clipboard failure gives false instead of an exception.
            return false; // 剪贴板被占用是预期情况，不打断用户.
        }
    }

    public string? PickSaveFile(string title, string filter, string fileName)
    {
        SaveFileDialog dialog = new()
        {
            Title = title,
            Filter = filter,
            FileName = fileName,
            OverwritePrompt = true,
            AddExtension = true
        };
        // OverwritePrompt asks before replacing an existing file, AddExtension appends the
        // filter's extension when the name has none, and a cancel gives null.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public async Task<string?> ShowCreditsAsync(CreditsViewModel credits)
    {
        MessageBox box = new()
        {
            Title = BraroLio.Core.Copy.UiText.SquareCreditsTitlePrefix + credits.ListName + BraroLio.Core.Copy.UiText.SquareCreditsTitleSuffix,
            Content = new Controls.CreditsView { DataContext = credits },
            CloseButtonText = BraroLio.Core.Copy.UiText.GotIt,
            Owner = Application.Current?.MainWindow
        };
        if (box.Owner != null)
        {
            box.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        box.Width = box.MaxWidth = 640;

        // The credits view model can close the box itself through CloseRequested, and the handler
        // is removed once the box has closed.
        credits.CloseRequested += Close;
        try
        {
            await ShowModalAsync(box);
        }
        finally
        {
            credits.CloseRequested -= Close;
        }
        // Read after the box closes, so a card chosen inside the credits view is returned to the
        // caller.
        return credits.JumpToCardId;

        void Close()
        {
            box.Close();
        }
    }

    /// <summary>
    /// Unlike OpenFolder, this does not catch exceptions, so a failed launch reaches the caller.
    /// </summary>
    public void OpenRecycleBin()
    {
        using Process? process = Process.Start(new ProcessStartInfo(
            BraroLio.Core.Copy.UiText.ExplorerExe)
        {
            ArgumentList = { BraroLio.Core.Copy.UiText.RecycleBinExplorerArg },
            UseShellExecute = false
        });
    }

    public async Task<bool> ShowWhatsNewAsync(WhatsNewDialogModel model)
    {
        var parent = Application.Current?.MainWindow;
        // The main window becomes the owner only once it has loaded, so this can show during
        // startup without an owner and without dimming.
        MessageBox box = new()
        {
            Title = model.DialogTitle,
            Content = model,
            CloseButtonText = BraroLio.Core.Copy.UiText.Later,
            Owner = parent != null && parent.IsLoaded ? parent : null
        };
        // The primary button exists only when a store action is offered; otherwise Later is the
        // only button.
        if (model.ShowGoToStoreAction)
        {
            box.PrimaryButtonText = AppLinks.UpdateActionButtonText;
            box.PrimaryButtonAppearance = ControlAppearance.Primary;
        }
        if (box.Owner != null)
        {
            box.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        box.Width = box.MaxWidth = 560;
        var result = await ShowModalAsync(box);
        // True only for Primary while the store action is offered.
        return result == MessageBoxResult.Primary && model.ShowGoToStoreAction;
    }

    public async Task<ForceUpdateAction> ShowForceUpdateAsync(ForceUpdateDialogModel model)
    {
        Window? parent = Application.Current?.MainWindow;
        MessageBox box = new()
        {
            Title = BraroLio.Core.Copy.UiText.AutoUpdateTitle,
            Content = model,
            PrimaryButtonText = AppLinks.UpdateActionButtonText,
            PrimaryButtonAppearance = ControlAppearance.Primary,  // 强制更新对话框的主按钮必须"前往商店"
            CloseButtonText = BraroLio.Core.Copy.UiText.ForceUpdateExit,
            Owner = parent != null && parent.IsLoaded ? parent : null
        };
        if (box.Owner != null)
        {
            box.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        // 强制更新：阅读需要较宽列，对话框比常规对话框更宽。
        box.Width = box.MaxWidth = 560;
        var result = await ShowModalAsync(box);
        // Anything other than the primary button, including closing the window, is treated as
        // Exit.
        return result == MessageBoxResult.Primary ? ForceUpdateAction.GoToStore : ForceUpdateAction.Exit;
    }

    /// <summary>
    /// Shows a separate FluentWindow with its own title bar instead of a MessageBox and blocks in
    /// ShowDialog; the finished result is wrapped in a completed Task.
    /// </summary>
    public Task<bool> ShowFeedbackAsync(FeedbackDialogViewModel model)
    {
        var parent = Application.Current?.MainWindow;
        Grid content = new();
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        TitleBar titleBar = new()
        {
            Title = BraroLio.Core.Copy.UiText.FeedbackTitle,
            ShowMinimize = false,
            ShowMaximize = false,
            Height = 40,
            Padding = new Thickness(18, 0, 8, 0)
        };
        Grid.SetRow(titleBar, 0);
        content.Children.Add(titleBar);

        Controls.FeedbackDialogView feedback = new()
        {
            DataContext = model,
            Margin = new Thickness(24, 6, 24, 20)
        };
        Grid.SetRow(feedback, 1);
        content.Children.Add(feedback);

        // The content extends into the title bar, so the TitleBar in row 0 gives the window its
        // caption and close control, while the window sizes itself to the feedback view.
        Wpf.Ui.Controls.FluentWindow window = new()
        {
            Title = BraroLio.Core.Copy.UiText.FeedbackTitle,
            Content = content,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            ExtendsContentIntoTitleBar = true,
            WindowBackdropType = WindowBackdropType.Mica,
            WindowCornerPreference = WindowCornerPreference.Round,
            Owner = parent != null && parent.IsLoaded ? parent : null,
            WindowStartupLocation = parent != null && parent.IsLoaded
                ? WindowStartupLocation.CenterOwner
                : WindowStartupLocation.CenterScreen
        };

        // The view model closes the window through CloseRequested, for example after submitting,
        // and the handler is removed once ShowDialog returns.
        model.CloseRequested += Close;
        try
        {
            ModalBackdrop.ApplyAccentBorder(window);
            using IDisposable? dim = window.Owner != null ? ModalBackdrop.Enter() : null;
            window.ShowDialog();
        }
        finally
        {
            model.CloseRequested -= Close;
        }

        // Submitted is read after the window has closed.
        return Task.FromResult(model.Submitted);

        void Close() { window.Close(); }
    }

    public static async Task ShowNoticeAsync(string title, string message, string closeText = "知道了", InfoBarSeverity severity = InfoBarSeverity.Informational)
    {
        var parent = Application.Current?.MainWindow;
        // An empty message reuses the title as the body, and an empty title falls back to the
        // generic notice title.
        string detail = string.IsNullOrWhiteSpace(message) ? title : message;

        bool openFeedbackAfterClose = false;
        MessageBox box = new()
        {
            Title = string.IsNullOrWhiteSpace(title) ? BraroLio.Core.Copy.UiText.Notice : title,
            CloseButtonText = closeText,
            CloseButtonAppearance = ControlAppearance.Primary,
            Owner = parent != null && parent.IsLoaded ? parent : null
        };
        // The report button appears only for Error and Warning; clicking it marks the flag and
        // closes the box, so feedback opens only after this modal has returned and the two never
        // stack.
        box.Content = BuildNotice(detail, severity, severity is InfoBarSeverity.Error or InfoBarSeverity.Warning, () =>
        {
            openFeedbackAfterClose = true;
            box.Close();
        });
        box.Width = box.MaxWidth = 500;
        if (box.Owner != null)
        {
            box.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        await ShowModalAsync(box);
        // The feedback entry uses the title as its summary and title, separator and detail as its
        // body.
        if (openFeedbackAfterClose) await AppFeedback.OpenAsync(BraroLio.Core.Copy.UiText.FeedbackNoticeSource, BraroLio.Core.Copy.UiText.FeedbackTypeBug, title, $"{title}{BraroLio.Core.Copy.UiText.DetailSeparator}{detail}");
    }

    public static async Task ShowProblemAsync(EditorProblem problem, string closeText = "知道了")
    {
        var parent = Application.Current?.MainWindow;
        bool openFeedbackAfterClose = false;
        MessageBox box = new()
        {
            Title = BraroLio.Core.Copy.UiText.ProblemTitle,
            CloseButtonText = closeText,
            CloseButtonAppearance = ControlAppearance.Primary,
            Owner = parent != null && parent.IsLoaded ? parent : null
        };
        StackPanel panel = new();
        panel.Children.Add(new Controls.ProblemCard { Problem = problem });
        // Problem dialogs always offer the report button, whatever the problem.
        panel.Children.Add(BuildReportButton(() =>
        {
            openFeedbackAfterClose = true;
            box.Close();
        }));
        box.Content = panel;
        box.Width = box.MaxWidth = 580;
        if (box.Owner != null)
        {
            box.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        await ShowModalAsync(box);
        // The feedback summary is what happened, and the body adds the separator and why it
        // happened.
        if (openFeedbackAfterClose) await AppFeedback.OpenAsync(BraroLio.Core.Copy.UiText.FeedbackProblemSource, BraroLio.Core.Copy.UiText.FeedbackTypeBug, problem.WhatHappened, problem.WhatHappened + BraroLio.Core.Copy.UiText.DetailSeparator + problem.Why);
    }

    /// <summary>
    /// Builds an icon bubble next to the text and picks the symbol and brush keys from the
    /// severity; any other severity, including Informational, uses the info set.
    /// </summary>
    private static UIElement BuildNotice(string text, InfoBarSeverity severity, bool withFeedback = false, Action? onFeedbackClick = null)
    {
        SymbolRegular icon = severity switch
        {
            InfoBarSeverity.Error => SymbolRegular.ErrorCircle24,
            InfoBarSeverity.Warning => SymbolRegular.Warning24,
            InfoBarSeverity.Success => SymbolRegular.CheckmarkCircle24,
            _ => SymbolRegular.Info24
        };
        var (foregroundKey, backgroundKey) = severity switch
        {
            InfoBarSeverity.Error => ("StatusDangerBrush", "StatusDangerBackgroundBrush"),
            InfoBarSeverity.Warning => ("StatusWarningBrush", "StatusWarningBackgroundBrush"),
            InfoBarSeverity.Success => ("StatusSuccessBrush", "StatusSuccessBackgroundBrush"),
            _ => ("StatusInfoBrush", "StatusInfoBackgroundBrush")
        };

        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var symbol = new SymbolIcon
        {
            Symbol = icon,
            Filled = true,
            FontSize = 20,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Resource references instead of fixed brushes let the icon and bubble follow theme
        // changes.
        symbol.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, foregroundKey);

        var iconBubble = new Border
        {
            Width = 36,
            Height = 36,
            CornerRadius = new CornerRadius(18),
            Margin = new Thickness(0, 1, 14, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Child = symbol
        };
        iconBubble.SetResourceReference(Border.BackgroundProperty, backgroundKey);

        var textElement = DialogText.Build(text, null);
        if (textElement != null)
        {
            textElement.VerticalAlignment = VerticalAlignment.Center;
            textElement.HorizontalAlignment = HorizontalAlignment.Stretch;
        }

        Grid.SetColumn(textElement, 1);
        row.Children.Add(iconBubble);
        row.Children.Add(textElement);
        // Without a feedback request and a callback, the bare row is the whole content.
        if (!withFeedback || onFeedbackClick == null)
        {
            return row;
        }

        StackPanel panel = new();
        panel.Children.Add(row);
        panel.Children.Add(BuildReportButton(onFeedbackClick));
        return panel;
    }

    /// <summary>
    /// Builds a small, right-aligned, transparent button that runs the given callback on each
    /// click.
    /// </summary>
    private static UIElement BuildReportButton(Action onFeedbackClick)
    {
        var button = new FButton
        {
            Appearance = ControlAppearance.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(6, 4, 6, 4),
            Margin = new Thickness(0, 12, 0, -4),  // 说明与按钮之间压紧
            HorizontalAlignment = HorizontalAlignment.Right,
            FontSize = 12,
            Content = BraroLio.Core.Copy.UiText.ReportProblem,
            Cursor = Cursors.Hand
        };
        button.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "StatusInfoBrush");
        button.Click += (_, _) => onFeedbackClick();
        return button;
    }
}
