using VCRedistFix.Models;
using VCRedistFix.Services;
using VCRedistFix.ViewModels;
using Xunit;

namespace VCRedistFix.Tests;

public sealed class SettingsViewModelTests : IDisposable
{
    private readonly string _path = Path.Combine(Path.GetTempPath(), "dlldoctor-settings-" + Guid.NewGuid().ToString("N") + ".json");

    public void Dispose() => File.Delete(_path);

    [Fact]
    public void Settings_page_loads_the_stored_values_and_saves_each_change()
    {
        new SettingsStore(_path).Save(new UserSettings { EnableDetailedLogging = false, SelectedLanguage = " " });
        var viewModel = new SettingsViewModel(new SettingsStore(_path));

        var loadedLogging = viewModel.EnableDetailedLogging;
        var loadedLanguage = viewModel.SelectedLanguage;
        viewModel.AutoScanOnStartup = true;
        viewModel.StartWithWindows = false;

        var saved = new SettingsStore(_path).Load();
        Assert.False(loadedLogging);
        Assert.Equal("English", loadedLanguage);
        Assert.True(saved.AutoScanOnStartup);
        Assert.False(saved.StartWithWindows);
        Assert.False(saved.EnableDetailedLogging);
    }

    [Fact]
    public void Reset_saves_the_reset_values()
    {
        new SettingsStore(_path).Save(new UserSettings { AutoScanOnStartup = true, SelectedLanguage = "中文" });
        var viewModel = new SettingsViewModel(new SettingsStore(_path));

        viewModel.ResetToDefaultsCommand.Execute(null);

        var saved = new SettingsStore(_path).Load();
        Assert.False(saved.AutoScanOnStartup);
        Assert.False(saved.StartWithWindows);
        Assert.False(saved.MinimizeToTray);
        Assert.Equal("English", saved.SelectedLanguage);
    }
}
