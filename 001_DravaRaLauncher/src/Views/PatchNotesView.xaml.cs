/*
 * Code-behind for the patch notes view; it only loads its markup.
 */
namespace DravaRa.Launcher.Views;

public partial class PatchNotesView : System.Windows.Controls.UserControl
{
    public PatchNotesView()
    {
        InitializeComponent();
    }
}
