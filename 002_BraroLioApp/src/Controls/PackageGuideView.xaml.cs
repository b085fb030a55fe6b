/*
 * Code-behind for a XAML-laid-out control that only stores a Compact flag, false by default; no
 * code here reacts when it changes.
 */
using System.Windows;
using System.Windows.Controls;

namespace BraroLio.App.Controls;

public partial class PackageGuideView : UserControl
{
    public static readonly DependencyProperty CompactProperty =
        DependencyProperty.Register(
            nameof(Compact),
            typeof(bool),
            typeof(PackageGuideView),
            new PropertyMetadata(false));

    public PackageGuideView()
    {
        this.InitializeComponent();
    }

    public bool Compact
    {
        get => (bool)GetValue(CompactProperty);
        set => SetValue(CompactProperty, value);
    }
}
