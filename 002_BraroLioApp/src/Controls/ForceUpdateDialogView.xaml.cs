using System.Windows;
using System.Windows.Controls;

namespace BraroLio.App.Controls;

/// <summary>
/// 强制更新对话框内容。
/// </summary>
public partial class ForceUpdateDialogView : UserControl
{
    /// <summary>
    /// All content comes from the XAML; the constructor only loads it.
    /// </summary>
    public ForceUpdateDialogView()
    {
        InitializeComponent();
    }
}
