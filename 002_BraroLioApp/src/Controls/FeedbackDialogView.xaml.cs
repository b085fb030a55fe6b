namespace BraroLio.App.Controls;

public partial class FeedbackDialogView
{
    /// <summary>
    /// All content comes from the XAML; the code-behind only loads it.
    /// </summary>
    public FeedbackDialogView() => InitializeComponent();
}
