using System.Globalization;
using Microsoft.Win32;
using Serilog;

namespace VCRedistFix.Helpers;

/// <summary>
/// Reads Windows Installer entries under HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall.
/// useWow6432Node picks the 32-bit registry view (WOW6432Node). Nothing here throws: an
/// unreadable key or value reads as absent.
/// </summary>
public static class RegistryHelper
{
    private const string UninstallKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>
    /// Each property is null when its value is missing, blank or unparseable.
    /// </summary>
    public sealed class VCRedistUninstallEntry
    {
        public Version? DisplayVersion { get; init; }

        public DateTime? InstallDate { get; init; }

        public string? InstallLocation { get; init; }
    }

    /// <summary>
    /// The raw DisplayVersion string; callers parse it.
    /// </summary>
    public static string? GetInstalledVersion(string productCode, bool useWow6432Node)
        => ReadProductValue(productCode, useWow6432Node, "DisplayVersion");

    public static DateTime? GetInstallDate(string productCode, bool useWow6432Node)
        => ParseInstallDate(ReadProductValue(productCode, useWow6432Node, "InstallDate"));

    public static string? GetInstallLocation(string productCode, bool useWow6432Node)
        => ReadProductValue(productCode, useWow6432Node, "InstallLocation");

    /// <summary>
    /// Every x86 Visual C++ runtime entry of the given year, matched on DisplayName such as
    /// "Microsoft Visual C++ 2012 x86 Minimum Runtime - 11.0.61030" or
    /// "Microsoft Visual C++ 2013 Redistributable (x86) - 12.0.40664".
    /// </summary>
    public static IEnumerable<VCRedistUninstallEntry> FindVCRedistUninstallEntries(int year, bool useWow6432Node)
    {
        // Always returns a list, which is empty when the key cannot be opened or enumerated.
        var entries = new List<VCRedistUninstallEntry>();
        try
        {
            using var uninstallKey = OpenUninstallKey(useWow6432Node);
            if (uninstallKey == null)
            {
                return entries;
            }

            foreach (var subKeyName in uninstallKey.GetSubKeyNames())
            {
                // One try per subkey, so an unreadable entry skips only itself.
                try
                {
                    using var entryKey = uninstallKey.OpenSubKey(subKeyName);
                    var displayName = entryKey?.GetValue("DisplayName") as string;
                    // Case-insensitive substring match. Requiring "x86" excludes x64 entries of
                    // the same year.
                    if (displayName == null
                        || !displayName.Contains($"Visual C++ {year}", StringComparison.OrdinalIgnoreCase)
                        || !displayName.Contains("x86", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    entries.Add(new VCRedistUninstallEntry
                    {
                        DisplayVersion = Version.TryParse(entryKey!.GetValue("DisplayVersion")?.ToString(), out var version) ? version : null,
                        InstallDate = ParseInstallDate(entryKey.GetValue("InstallDate")?.ToString()),
                        InstallLocation = NullIfBlank(entryKey.GetValue("InstallLocation")?.ToString())
                    });
                }
                catch (Exception ex)
                {
                    Log.Debug("[SCAN] Skipped uninstall entry {Key}: {Error}", subKeyName, ex.Message);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Debug("[SCAN] Could not enumerate uninstall entries: {Error}", ex.Message);
        }

        return entries;
    }

    private static string? ReadProductValue(string productCode, bool useWow6432Node, string valueName)
    {
        try
        {
            using var uninstallKey = OpenUninstallKey(useWow6432Node);
            // A missing key or value, or a blank string, returns null.
            using var productKey = uninstallKey?.OpenSubKey(productCode);
            return NullIfBlank(productKey?.GetValue(valueName)?.ToString());
        }
        catch (Exception ex)
        {
            Log.Debug("[SCAN] Could not read {Value} of {ProductCode}: {Error}", valueName, productCode, ex.Message);
            return null;
        }
    }

    private static RegistryKey? OpenUninstallKey(bool useWow6432Node)
    {
        // Only the base key is disposed. The returned subkey keeps its own handle, and the caller
        // disposes it.
        using var baseKey = RegistryKey.OpenBaseKey(
            RegistryHive.LocalMachine,
            useWow6432Node ? RegistryView.Registry32 : RegistryView.Registry64);
        return baseKey.OpenSubKey(UninstallKeyPath);
    }

    /// <summary>
    /// Windows Installer stores InstallDate as yyyyMMdd.
    /// </summary>
    private static DateTime? ParseInstallDate(string? value)
        => DateTime.TryParseExact(value, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date
            : null;

    private static string? NullIfBlank(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value;
}
