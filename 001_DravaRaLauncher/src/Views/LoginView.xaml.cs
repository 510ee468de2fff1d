/*
 * Login view that passes its wrapped password box as the login command's parameter.
 */
namespace DravaRa.Launcher.Views;

public partial class LoginView : System.Windows.Controls.UserControl
{
    public LoginView()
    {
        InitializeComponent();
        LoginButton.CommandParameter = new WpfPasswordBox(PasswordBox);
    }
}
