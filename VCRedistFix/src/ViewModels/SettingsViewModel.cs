/*
 * Holds the settings screen's state, first filled with built-in values in the constructor and then
 * overwritten from the settings store. Each change to a stored option is written back through the
 * store at once. A loading flag stops batch assignments from saving half-updated values or
 * switching auto-start. The two folder paths are computed only and are not part of the saved
 * settings.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using VCRedistFix.Helpers;
using VCRedistFix.Services;

namespace VCRedistFix.ViewModels;

/// <summary>
/// 设置视图模型
/// </summary>
public partial class SettingsViewModel : ObservableObject
{
    private readonly ISettingsStore _settingsStore;
    /// <summary>
    /// True while several properties are assigned as a batch. The change hooks check it so that
    /// loading or resetting does not save after every assignment or call the auto-start helper.
    /// </summary>
    private bool _isLoadingSettings;

    public SettingsViewModel(ISettingsStore settingsStore)
    {
        _settingsStore = settingsStore ?? throw new ArgumentNullException(nameof(settingsStore));
        // These assign the backing fields directly, so no change hooks run. The option values last
        // only until LoadPersistedSettings replaces them.
        _autoScanOnStartup = false;
        _enableDetailedLogging = true;
        _startWithWindows = true;
        _minimizeToTray = true;
        _resourcesPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "vcredist");
        _logPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DLLDoctor",
            "Logs"
        );

        // Must run after the store is assigned. Assigning through the properties fires the hooks,
        // which the loading flag silences.
        LoadPersistedSettings();
        Log.Information("SettingsViewModel initialized");
    }

    [ObservableProperty]
    private bool _autoScanOnStartup;

    [ObservableProperty]
    private bool _enableDetailedLogging;

    [ObservableProperty]
    private bool _startWithWindows;

    [ObservableProperty]
    private bool _minimizeToTray;

    [ObservableProperty]
    private string _resourcesPath = string.Empty;

    [ObservableProperty]
    private string _logPath = string.Empty;

    [ObservableProperty]
    private string _selectedLanguage = "English";

    public ObservableCollection<string> AvailableLanguages { get; } = new()
    {
        "English",
        "中文"
    };

    [RelayCommand]
    private void SaveSettings()
    {
        PersistSettings();
        Log.Information("Settings saved");
    }

    [RelayCommand]
    private void ResetToDefaults()
    {
        // With the flag set, the StartWithWindows hook returns early. Auto-start is therefore
        // switched off explicitly, and one save follows once all values are in place.
        _isLoadingSettings = true;
        AutoScanOnStartup = false;
        EnableDetailedLogging = true;
        StartWithWindows = false;
        MinimizeToTray = false;
        SelectedLanguage = "English";
        _isLoadingSettings = false;
        AutoStartHelper.DisableAutoStart();
        PersistSettings();
        Log.Information("Settings reset to defaults");
    }

    private void LoadPersistedSettings()
    {
        _isLoadingSettings = true;
        var settings = _settingsStore.Load();
        AutoScanOnStartup = settings.AutoScanOnStartup;
        EnableDetailedLogging = settings.EnableDetailedLogging;
        StartWithWindows = settings.StartWithWindows;
        MinimizeToTray = settings.MinimizeToTray;
        // A null, empty or whitespace language from the store falls back to English. Any other
        // value is kept as stored, even one not in AvailableLanguages.
        SelectedLanguage = string.IsNullOrWhiteSpace(settings.SelectedLanguage)
            ? "English"
            : settings.SelectedLanguage;
        _isLoadingSettings = false;
    }

    private void PersistSettingsIfReady()
    {
        if (!_isLoadingSettings)
        {
            PersistSettings();
        }
    }

    private void PersistSettings()
    {
        // Saves a snapshot of the five stored options. The two folder paths are not included.
        _settingsStore.Save(new VCRedistFix.Models.UserSettings
        {
            AutoScanOnStartup = AutoScanOnStartup,
            EnableDetailedLogging = EnableDetailedLogging,
            StartWithWindows = StartWithWindows,
            MinimizeToTray = MinimizeToTray,
            SelectedLanguage = SelectedLanguage
        });
    }

    [RelayCommand]
    private void OpenLogFolder()
    {
        try
        {
            if (Directory.Exists(LogPath))
            {
                Process.Start("explorer.exe", LogPath);
            }
            else
            {
                // A missing log folder is created first so Explorer has a folder to open. Any
                // failure here or in launching Explorer is logged, not thrown.
                Directory.CreateDirectory(LogPath);
                Process.Start("explorer.exe", LogPath);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to open log folder");
        }
    }

    [RelayCommand]
    private void OpenResourcesFolder()
    {
        try
        {
            // Unlike the log folder, a missing resources folder is not created and nothing opens.
            if (Directory.Exists(ResourcesPath))
            {
                Process.Start("explorer.exe", ResourcesPath);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to open resources folder");
        }
    }

    /// <summary>
    /// The generated setters call these hooks only when the new value differs from the old one.
    /// </summary>
    partial void OnAutoScanOnStartupChanged(bool value)
    {
        PersistSettingsIfReady();
    }

    partial void OnEnableDetailedLoggingChanged(bool value)
    {
        PersistSettingsIfReady();
    }

    partial void OnStartWithWindowsChanged(bool value)
    {
        // Skipped during load or reset, so reading stored settings never changes the system
        // auto-start state.
        if (_isLoadingSettings)
        {
            return;
        }

        if (value)
        {
            AutoStartHelper.EnableAutoStart();
            Log.Information("Auto-start enabled by user");
        }
        else
        {
            AutoStartHelper.DisableAutoStart();
            Log.Information("Auto-start disabled by user");
        }

        PersistSettings();
    }

    partial void OnMinimizeToTrayChanged(bool value)
    {
        PersistSettingsIfReady();
    }

    partial void OnSelectedLanguageChanged(string value)
    {
        PersistSettingsIfReady();
    }
}
