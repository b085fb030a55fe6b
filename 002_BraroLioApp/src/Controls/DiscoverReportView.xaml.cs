using System.Windows.Controls;

namespace BraroLio.App.Controls;

/// <summary>
/// 发现详情页「举报或反馈问题」确认框的内容，绑定 DiscoverReportConfirmation；只加载 XAML。
/// </summary>
public partial class DiscoverReportView : UserControl
{
    public DiscoverReportView()
    {
        InitializeComponent();
    }
}
