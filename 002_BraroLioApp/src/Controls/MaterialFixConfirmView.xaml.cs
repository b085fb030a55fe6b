using System.Windows.Controls;

namespace BraroLio.App.Controls;

public partial class MaterialFixConfirmView : UserControl
{
    /// <summary>
    /// This control has no properties or logic; the XAML lays out the MaterialFixConfirmation it is given.
    /// </summary>
    public MaterialFixConfirmView()
    {
        InitializeComponent();
    }
}
