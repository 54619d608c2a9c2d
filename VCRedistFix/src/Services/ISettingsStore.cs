using VCRedistFix.Models;

namespace VCRedistFix.Services;

/// <summary>
/// Persists the user settings.
/// </summary>
public interface ISettingsStore
{
    /// <summary>
    /// Never returns null: a missing or unreadable store gives the defaults.
    /// </summary>
    UserSettings Load();

    void Save(UserSettings settings);
}
