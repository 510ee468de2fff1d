/*
 * Code-behind for the settings view; it only loads its markup.
 */
namespace DravaRa.Launcher.Views;

public partial class SettingsView : System.Windows.Controls.UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
