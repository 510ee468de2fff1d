/*
 * Register view whose create command receives both password boxes, wrapped, as a two-element
 * array.
 */
namespace DravaRa.Launcher.Views;

public partial class RegisterView : System.Windows.Controls.UserControl
{
    public RegisterView()
    {
        InitializeComponent();
        CreateButton.CommandParameter = new object[] { new WpfPasswordBox(PasswordBox), new WpfPasswordBox(ConfirmBox) };
    }
}
