/*
 * Code-behind for the hub view; it only loads its markup.
 */
namespace DravaRa.Launcher.Views;

public partial class HubView : System.Windows.Controls.UserControl
{
    public HubView()
    {
        InitializeComponent();
    }
}
