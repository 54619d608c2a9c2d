/*
 * Stores the user settings in one indented JSON file, which Load reads afresh on each call and
 * Save overwrites whole. Neither call lets an error escape. A missing, unreadable or malformed
 * file makes Load log a warning and return fresh defaults.
 */
using System.Text.Json;
using Serilog;
using VCRedistFix.Models;

namespace VCRedistFix.Services;

/// <summary>
/// Keeps UserSettings as JSON in %LOCALAPPDATA%\DLLDoctor\settings.json unless another path is
/// given.
/// </summary>
public sealed class SettingsStore : ISettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _filePath;

    public SettingsStore(string? filePath = null)
    {
        _filePath = filePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DLLDoctor",
            "settings.json");
    }

    public UserSettings Load()
    {
        try
        {
            if (File.Exists(_filePath))
            {
                // A file holding the JSON literal null deserializes to null, which also falls back
                // to defaults.
                return JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(_filePath)) ?? new UserSettings();
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to read settings from {Path}, using defaults", _filePath);
        }

        return new UserSettings();
    }

    public void Save(UserSettings settings)
    {
        // Called from property change handlers, so a failed write is logged rather than thrown.
        try
        {
            // The folder is created first because WriteAllText fails when the directory is
            // missing. CreateDirectory does nothing if it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            File.WriteAllText(_filePath, JsonSerializer.Serialize(settings, JsonOptions));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to save settings to {Path}", _filePath);
        }
    }
}
