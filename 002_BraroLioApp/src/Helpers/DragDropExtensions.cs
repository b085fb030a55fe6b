using System.Windows;
using System.Windows.Input;

namespace BraroLio.App.Helpers;

/// <summary>
/// 附加属性：把拖入的文件（路径数组）交给绑定的命令，用于任意区域的“拖入文件”。
/// </summary>
public static class DragDropExtensions
{
    public static readonly DependencyProperty DropCommandProperty =
        DependencyProperty.RegisterAttached("DropCommand", typeof(ICommand), typeof(DragDropExtensions),
            new PropertyMetadata(null, OnDropCommandChanged));

    public static ICommand? GetDropCommand(DependencyObject element) => (ICommand?)element.GetValue(DropCommandProperty);

    public static void SetDropCommand(DependencyObject element, ICommand? value) => element.SetValue(DropCommandProperty, value);

    private static void OnDropCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not UIElement element)
        {
            return;
        }

        // 先摘再挂，重复设置命令时不会重复订阅。
        element.DragOver -= OnDragOver;
        element.Drop -= OnDrop;
        // Setting null or a non-command only removes the handlers. AllowDrop keeps whatever value
        // it had.
        if (e.NewValue is ICommand)
        {
            element.AllowDrop = true;
            element.DragOver += OnDragOver;
            element.Drop += OnDrop;
        }
    }

    private static void OnDragOver(object sender, DragEventArgs e)
    {
        e.Effects = TryGetFiles(sender, e, out _, out _) ? DragDropEffects.Copy : DragDropEffects.None;
        // Every DragOver is marked handled, so parent elements cannot override the effect chosen
        // here.
        e.Handled = true;
    }

    private static void OnDrop(object sender, DragEventArgs e)
    {
        // A drop that fails the checks is left unhandled, so other handlers can still take it.
        if (TryGetFiles(sender, e, out var command, out var files))
        {
            command!.Execute(files);
            e.Handled = true;
        }
    }

    private static bool TryGetFiles(object sender, DragEventArgs e, out ICommand? command, out string[] files)
    {
        // A disabled element never accepts files, and the command must accept the same path array
        // in CanExecute.
        command = sender is UIElement { IsEnabled: true } element ? GetDropCommand(element) : null;
        // Data without file paths becomes an empty array, which is refused.
        files = e.Data.GetData(DataFormats.FileDrop) as string[] ?? [];
        return command is not null && files.Length > 0 && command.CanExecute(files);
    }
}
