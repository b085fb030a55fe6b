using System.Windows.Controls;

namespace BraroLio.App.Controls;

public partial class MaterialFixConfirmView : UserControl
{
    /// <summary>
    /// This control has no properties or logic. Its XAML holds only an empty Grid.
    /// </summary>
    public MaterialFixConfirmView()
    {
        InitializeComponent();
    }
}
