/*
 * Adapts a WPF PasswordBox to IPasswordBox, reading and clearing the live control.
 */
using DravaRa.Launcher.Ui;

namespace DravaRa.Launcher.Views;

public sealed class WpfPasswordBox(System.Windows.Controls.PasswordBox box) : IPasswordBox
{
    public string Password => box.Password;

    public void Clear() => box.Clear();
}
