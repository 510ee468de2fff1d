/*
 * Code-behind for a custom button; it only loads its XAML markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace DravaRa.Launcher.Controls;

public partial class LauncherButton : System.Windows.Controls.Button
{
    public LauncherButton()
    {
        InitializeComponent();
    }
}
