/*
 * Main window whose data context is the injected shell view model.
 */
using System.Windows;
using System.Windows.Input;
using DravaRa.Launcher.ViewModels;

namespace DravaRa.Launcher.Views;

public partial class MainWindow : System.Windows.Window
{
    public MainWindow(ShellViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private void OnTitleBarDrag(object sender, MouseButtonEventArgs e)
    {
        // DragMove requires the left button to be down, so other buttons are ignored.
        if (e.ChangedButton == MouseButton.Left)
        {
            DragMove();
        }
    }
}
