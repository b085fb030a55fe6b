/*
 * Code-behind for a view whose content is defined entirely in its markup.
 */
using System.Windows.Controls;

namespace BraroLio.App.Controls;

public partial class CreditsView : UserControl
{
    public CreditsView()
    {
        InitializeComponent();
    }
}
