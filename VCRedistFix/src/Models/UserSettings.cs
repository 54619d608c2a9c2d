namespace VCRedistFix.Models;

/// <summary>
/// Settings page values as stored; the defaults match the settings view model's.
/// </summary>
public sealed class UserSettings
{
    public bool AutoScanOnStartup { get; set; }

    public bool EnableDetailedLogging { get; set; } = true;

    public bool StartWithWindows { get; set; } = true;

    public bool MinimizeToTray { get; set; } = true;

    public string? SelectedLanguage { get; set; } = "English";
}
