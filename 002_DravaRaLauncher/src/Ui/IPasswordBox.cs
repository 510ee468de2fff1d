namespace DravaRa.Launcher.Ui;

/// <summary>
/// Read access to the view's password box, so the ViewModel can pass the password
/// to the backend without the ViewModel holding the string anywhere persistent.
/// </summary>
public interface IPasswordBox
{
    /// <summary>
    /// The ViewModel reads this on demand instead of caching the string.
    /// </summary>
    string Password { get; }

    /// <summary>
    /// This empties the view's box, since the ViewModel keeps no copy.
    /// </summary>
    void Clear();
}
