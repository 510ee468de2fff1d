/*
 * Edits the stored launcher settings. Load copies LauncherConfig into the bindable properties.
 * Save writes them back with the RAM sizes clamped, persists them through LauncherConfig.Save at
 * the paths root, and shows the corrected values. Closed tells the owner to leave the screen.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DravaRa.Launcher.Config;

namespace DravaRa.Launcher.ViewModels;

public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly LauncherConfig _config;
    private readonly LauncherPaths _paths;

    [ObservableProperty]
    private string gameDirectory;

    [ObservableProperty]
    private string javaDirectory;

    [ObservableProperty]
    private int minRamMb;

    [ObservableProperty]
    private int maxRamMb;

    [ObservableProperty]
    private bool closeLauncherOnLaunch;

    [ObservableProperty]
    private bool useProductionBackend;

    [ObservableProperty]
    private string apiUrlText;

    [ObservableProperty]
    private string? statusMessage;

    public SettingsViewModel(LauncherConfig config, LauncherPaths paths)
    {
        _config = config;
        _paths = paths;
        gameDirectory = string.Empty;
        javaDirectory = string.Empty;
        apiUrlText = string.Empty;
    }

    public event EventHandler? Closed;

    public void Load()
    {
        GameDirectory = _config.GameDirectory;
        JavaDirectory = _config.JavaDirectory;
        MinRamMb = _config.MinRamMb;
        MaxRamMb = _config.MaxRamMb;
        CloseLauncherOnLaunch = _config.CloseLauncherOnLaunch;
        UseProductionBackend = _config.Environment == LauncherEnvironment.Production;
        // This assignment follows UseProductionBackend because changing that flag runs
        // OnUseProductionBackendChanged, which overwrites the URL with a preset. In this order the
        // saved ApiBaseUrl is what stays visible.
        ApiUrlText = _config.ApiBaseUrl;
        StatusMessage = null;
    }

    [RelayCommand]
    private void Save()
    {
        _config.GameDirectory = GameDirectory;
        _config.JavaDirectory = JavaDirectory;
        // Both sizes are kept within 1024 to 32768 MB, with the minimum never above the maximum.
        // The capped maximum bounds the minimum, then the minimum bounds the maximum. For example,
        // min 4096 with max 2048 gives 2048 and 2048, and min 512 with max 40000 gives 1024 and
        // 32768.
        _config.MinRamMb = Math.Clamp(MinRamMb, 1024, Math.Clamp(MaxRamMb, 1024, 32768));
        _config.MaxRamMb = Math.Clamp(MaxRamMb, _config.MinRamMb, 32768);
        _config.CloseLauncherOnLaunch = CloseLauncherOnLaunch;
        _config.Environment = UseProductionBackend ? LauncherEnvironment.Production : LauncherEnvironment.Development;

        LauncherConfig.Save(_paths.Root, _config);

        // Copying the clamped values back makes the form show what was actually stored.
        MinRamMb = _config.MinRamMb;
        MaxRamMb = _config.MaxRamMb;
        StatusMessage = "Saved. Path and backend changes take effect after a restart.";
    }

    [RelayCommand]
    private void Close() => Closed?.Invoke(this, EventArgs.Empty);

    partial void OnUseProductionBackendChanged(bool value)
    {
        // Toggling the backend previews that environment's configured URL. Save does not write
        // ApiUrlText to the config.
        ApiUrlText = value ? _config.ProductionApiUrl : _config.DevelopmentApiUrl;
    }
}
