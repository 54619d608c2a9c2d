using Microsoft.Win32;
using Serilog;

namespace VCRedistFix.Helpers;

/// <summary>
/// Launch at sign-in through the current user's Run key. Failures are logged, never thrown, so a
/// settings change cannot crash the page.
/// </summary>
public static class AutoStartHelper
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private const string RunValueName = "DLLDoctor";

    public static void EnableAutoStart()
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrEmpty(Environment.ProcessPath))
        {
            return;
        }

        try
        {
            using var runKey = Registry.CurrentUser.CreateSubKey(RunKeyPath);
            runKey.SetValue(RunValueName, $"\"{Environment.ProcessPath}\"");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to enable auto-start");
        }
    }

    public static void DisableAutoStart()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            using var runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
            runKey?.DeleteValue(RunValueName, throwOnMissingValue: false);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to disable auto-start");
        }
    }
}
