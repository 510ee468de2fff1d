/*
 * Code-behind for the launcher view; it only loads its markup.
 */
namespace DravaRa.Launcher.Views;

public partial class LauncherView : System.Windows.Controls.UserControl
{
    public LauncherView()
    {
        InitializeComponent();
    }
}
