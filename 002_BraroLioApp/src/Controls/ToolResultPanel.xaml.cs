/*
 * Code-behind that calls AttentionHighlight.ScrollToTop with this panel each time it becomes
 * visible.
 */
using System.Windows;

namespace BraroLio.App.Controls;

/// <summary>
/// 工具执行结果面板。
/// </summary>
public partial class ToolResultPanel
{
    public ToolResultPanel()
    {
        InitializeComponent();
        IsVisibleChanged += OnIsVisibleChanged;
    }

    private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is true)
            AttentionHighlight.ScrollToTop(this);
    }
}
