/*
 * Layout control with three step slots and an optional footer, all held in dependency properties
 * set by the page. Changing Step3Content or FooterContent updates a read-only flag that tells
 * whether that slot is non-null. The drag handlers show the DropOverlay element while files hover
 * over the layout and hide it on leave or drop. A valid drop raises FilesDropped and then runs
 * DropFilesCommand with the same path array.
 */
using System.Windows;
using System.Windows.Input;

namespace BraroLio.App.Controls;

/// <summary>
/// 工具页面的三段式布局:导入 / 配置 / 执行,另有可选的底部区域;支持把文件拖入整个布局。
/// </summary>
public partial class ToolStepLayout
{
    /// <summary>
    /// Raised before DropFilesCommand runs, with the dropped file paths.
    /// </summary>
    public event EventHandler<string[]>? FilesDropped;
    public ToolStepLayout() => InitializeComponent();

    public object? Step1Content
    {
        get => GetValue(Step1ContentProperty);
        set => SetValue(Step1ContentProperty, value);
    }

    public object? Step2Content
    {
        get => GetValue(Step2ContentProperty);
        set => SetValue(Step2ContentProperty, value);
    }

    public object? Step3Content
    {
        get => GetValue(Step3ContentProperty);
        set => SetValue(Step3ContentProperty, value);
    }

    public object? FooterContent
    {
        get => GetValue(FooterContentProperty);
        set => SetValue(FooterContentProperty, value);
    }

    /// <summary>
    /// 是否接受拖入文件;<see langword="false" /> 时拖入被拒绝。
    /// </summary>
    public bool AllowDropFiles
    {
        get => (bool)GetValue(AllowDropFilesProperty);
        set => SetValue(AllowDropFilesProperty, value);
    }

    /// <summary>拖入文件后以文件路径数组为参数执行的命令。</summary>
    public ICommand? DropFilesCommand
    {
        get => (ICommand?)GetValue(DropFilesCommandProperty);
        set => SetValue(DropFilesCommandProperty, value);
    }

    /// <summary>是否设置了第三段内容。</summary>
    public bool HasCustomStep3Content => (bool)GetValue(HasCustomStep3ContentProperty);

    /// <summary>是否设置了底部内容。</summary>
    public bool HasFooterContent => (bool)GetValue(HasFooterContentProperty);

    public static readonly DependencyProperty Step1ContentProperty =
        DependencyProperty.Register(nameof(Step1Content), typeof(object), typeof(ToolStepLayout), new PropertyMetadata(null));

    public static readonly DependencyProperty Step2ContentProperty =
        DependencyProperty.Register(nameof(Step2Content), typeof(object), typeof(ToolStepLayout), new PropertyMetadata(null));

    public static readonly DependencyProperty Step3ContentProperty =
        DependencyProperty.Register(nameof(Step3Content), typeof(object), typeof(ToolStepLayout),
            new PropertyMetadata(null, OnStep3ContentChanged));

    public static readonly DependencyProperty FooterContentProperty =
        DependencyProperty.Register(nameof(FooterContent), typeof(object), typeof(ToolStepLayout),
            new PropertyMetadata(null, OnFooterContentChanged));

    /// <summary>
    /// Defaults to true, so drops are accepted unless the page turns them off.
    /// </summary>
    public static readonly DependencyProperty AllowDropFilesProperty =
        DependencyProperty.Register(nameof(AllowDropFiles), typeof(bool), typeof(ToolStepLayout), new PropertyMetadata(true));

    public static readonly DependencyProperty DropFilesCommandProperty =
        DependencyProperty.Register(nameof(DropFilesCommand), typeof(ICommand), typeof(ToolStepLayout), new PropertyMetadata(null));

    /// <summary>
    /// These flags can only be set from inside the class through their keys; the change callbacks
    /// below are what set them.
    /// </summary>
    private static readonly DependencyPropertyKey HasCustomStep3ContentPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(HasCustomStep3Content), typeof(bool), typeof(ToolStepLayout), new PropertyMetadata(false));

    public static readonly DependencyProperty HasCustomStep3ContentProperty = HasCustomStep3ContentPropertyKey.DependencyProperty;

    private static readonly DependencyPropertyKey HasFooterContentPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(HasFooterContent), typeof(bool), typeof(ToolStepLayout), new PropertyMetadata(false));

    public static readonly DependencyProperty HasFooterContentProperty = HasFooterContentPropertyKey.DependencyProperty;

    /// <summary>
    /// Any non-null value counts as content, even an empty string; setting null turns the flag back
    /// to false.
    /// </summary>
    private static void OnStep3ContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        d.SetValue(HasCustomStep3ContentPropertyKey, !ReferenceEquals(e.NewValue, null));

    private static void OnFooterContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        d.SetValue(HasFooterContentPropertyKey, !ReferenceEquals(e.NewValue, null));

    /// <summary>拖入文件时显示覆盖层;不接受时拒绝拖放。</summary>
    private void OnDragOver(object sender, DragEventArgs e)
    {
        // A disabled layout or non-file data gets no-drop effects, and the event is marked handled
        // so those effects apply.
        if (!AllowDropFiles || !e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            return;
        }

        e.Effects = DragDropEffects.Copy;
        // The overlay is shown on each DragOver that carries acceptable files.
        DropOverlay.Visibility = Visibility.Visible;
        e.Handled = true;
    }

    /// <summary>拖离时隐藏覆盖层。</summary>
    private void OnDragLeave(object sender, DragEventArgs e) => DropOverlay.Visibility = Visibility.Collapsed;

    /// <summary>放下时隐藏覆盖层,并把文件交给事件和命令。</summary>
    private void OnDrop(object sender, DragEventArgs e)
    {
        // Hidden before any checks, so even a rejected drop clears the overlay.
        DropOverlay.Visibility = Visibility.Collapsed;
        if (!AllowDropFiles || !e.Data.GetDataPresent(DataFormats.FileDrop))
            return;

        // Empty arrays and data of any other type are ignored without raising the event.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
        {
            FilesDropped?.Invoke(this, files);
            // CanExecute is checked with the same array that Execute receives.
            if (DropFilesCommand?.CanExecute(files) == true)
                DropFilesCommand.Execute(files);
        }

        e.Handled = true;
    }
}
