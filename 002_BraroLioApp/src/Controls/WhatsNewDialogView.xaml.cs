/*
 * Code-behind that only loads the view's XAML.
 */
namespace BraroLio.App.Controls;

public partial class WhatsNewDialogView
{
    public WhatsNewDialogView() => InitializeComponent();
}
