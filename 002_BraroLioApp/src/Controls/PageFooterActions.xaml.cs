/*
 * Footer bar with a feedback button and a back-to-top button. Its properties carry the page name,
 * feedback type and context summary into AppFeedback.OpenAsync. ExtraActions holds optional extra
 * content, and whether it is set decides if the default hint text is shown. ShowBackToTop shows or
 * hides the back-to-top button.
 */
using System.Windows;
using System.Windows.Controls;
using BraroLio.App.Services;
using Button = Wpf.Ui.Controls.Button;

namespace BraroLio.App.Controls;

public partial class PageFooterActions : UserControl
{
    /// <summary>
    /// Default page name that is sent with feedback when a page does not set its own.
    /// </summary>
    public static readonly DependencyProperty PageNameProperty =
        DependencyProperty.Register(
            nameof(PageName),
            typeof(string),
            typeof(PageFooterActions),
            new PropertyMetadata("技艺宝盒"));

    /// <summary>
    /// Feedback type sent by default; a page can override it.
    /// </summary>
    public static readonly DependencyProperty FeedbackTypeProperty =
        DependencyProperty.Register(
            nameof(FeedbackType),
            typeof(string),
            typeof(PageFooterActions),
            new PropertyMetadata("bug"));

    public static readonly DependencyProperty ContextSummaryProperty =
        DependencyProperty.Register(
            nameof(ContextSummary),
            typeof(string),
            typeof(PageFooterActions),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// When this changes, the default hint is hidden while extra actions are present and shown
    /// again once they are cleared to null.
    /// </summary>
    public static readonly DependencyProperty ExtraActionsProperty =
        DependencyProperty.Register(
            nameof(ExtraActions),
            typeof(object),
            typeof(PageFooterActions),
            new PropertyMetadata(null, OnExtraActionsChanged));

    /// <summary>
    /// The callback runs only when the value changes, so the button keeps its initial visibility
    /// until the property is set to false.
    /// </summary>
    public static readonly DependencyProperty ShowBackToTopProperty =
        DependencyProperty.Register(
            nameof(ShowBackToTop),
            typeof(bool),
            typeof(PageFooterActions),
            new PropertyMetadata(true, OnShowBackToTopChanged));

    public PageFooterActions()
    {
        this.InitializeComponent();
        // Needed because the change callback does not run for the default null, so without this
        // call the hint's start state would never be set from code.
        this.UpdateDefaultHintVisibility();
    }

    public string PageName
    {
        get => (string)this.GetValue(PageNameProperty);
        set => this.SetValue(PageNameProperty, value);
    }

    public string FeedbackType
    {
        get => (string)this.GetValue(FeedbackTypeProperty);
        set => this.SetValue(FeedbackTypeProperty, value);
    }

    public string ContextSummary
    {
        get => (string)this.GetValue(ContextSummaryProperty);
        set => this.SetValue(ContextSummaryProperty, value);
    }

    public object? ExtraActions
    {
        get => this.GetValue(ExtraActionsProperty);
        set => this.SetValue(ExtraActionsProperty, value);
    }

    public bool ShowBackToTop
    {
        get => (bool)this.GetValue(ShowBackToTopProperty);
        set => this.SetValue(ShowBackToTopProperty, value);
    }

    private static void OnExtraActionsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((PageFooterActions)d).UpdateDefaultHintVisibility();
    }

    private static void OnShowBackToTopChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((PageFooterActions)d).BackToTopButton.Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateDefaultHintVisibility()
    {
        this.DefaultHintText.Visibility = this.ExtraActions is null ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// async void because it is a click handler; the third argument is always passed as an empty
    /// string.
    /// </summary>
    private async void OnFeedbackClick(object sender, RoutedEventArgs e)
    {
        await AppFeedback.OpenAsync(this.PageName, this.FeedbackType, string.Empty, this.ContextSummary);
    }

    private void OnBackToTopClick(object sender, RoutedEventArgs e)
    {
        // The footer passes itself as the element to start from.
        AttentionHighlight.ScrollToTop(this);
    }
}
