/*
 * Code-behind for the news view; it only loads its markup.
 */
namespace DravaRa.Launcher.Views;

public partial class NewsView : System.Windows.Controls.UserControl
{
    public NewsView()
    {
        InitializeComponent();
    }
}
