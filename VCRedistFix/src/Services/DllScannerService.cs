using System.IO;
using VCRedistFix.Models;
using Serilog;

namespace VCRedistFix.Services;

/// <summary>
/// Service for detecting DLL/system issues on Windows
/// </summary>
public class DllScannerService : IDllScannerService
{
    // Cache system paths to avoid repeated environment queries
    private static readonly string System32Path = Environment.GetFolderPath(Environment.SpecialFolder.System);
    /// <summary>
    /// SysWOW64 is taken from the system, so a Windows installed on another drive or folder is
    /// found as well.
    /// </summary>
    private static readonly string SysWow64Path = Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);
    /// <summary>
    /// Gates the SysWOW64 lookup; on a 32-bit OS only System32 is ever checked.
    /// </summary>
    private static readonly bool Is64BitOS = Environment.Is64BitOperatingSystem;

    // Critical DLLs that should always exist on a functioning system
    private static readonly HashSet<string> _criticalDlls = new(StringComparer.OrdinalIgnoreCase)
    {
        // Core Windows NT
        "ntdll.dll", "kernel32.dll", "kernelbase.dll",
        // User interface
        "user32.dll", "gdi32.dll",
        // Core C runtime
        "msvcrt.dll", "msvcp60.dll",
        // Security and system services
        "advapi32.dll", "shell32.dll",
        // System services
        "ole32.dll", "oleaut32.dll",
        // System utilities
        "comctl32.dll", "comdlg32.dll", "version.dll", "shlwapi.dll",
        // Device and setup
        "setupapi.dll", "cfgmgr32.dll",
        // Universal C runtime
        "ucrtbase.dll",
        // MSVC 140+ Runtime DLLs
        "vcruntime140.dll", "msvcp140.dll", "vcruntime140_1.dll", "concrt140.dll"
    };

    // DLLs that are looked up in SysWOW64 first on 64-bit Windows
    private static readonly HashSet<string> _wow64Dlls = new(StringComparer.OrdinalIgnoreCase)
    {
        // Core Runtime (32-bit versions)
        "msvcp60.dll", "msvcr90.dll",
        "msvcr100.dll", "msvcr110.dll", "msvcr120.dll",
        // MSVC Runtime (140+ versions) - 32-bit; vcruntime140_1.dll ships for x64 only
        "msvcp140.dll", "vcruntime140.dll", "concrt140.dll",
        // Legacy versions (120)
        "msvcp120.dll", "msvcp110.dll",
        "msvcrt.dll"
    };

    #region Public Methods

    /// <summary>
    /// Detect critical DLL/system issues
    /// </summary>
    /// <param name="progress">Progress reporter</param>
    /// <returns>List of found system issues</returns>
    public async Task<List<SystemIssue>> DetectDllIssuesAsync(
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var issues = new List<SystemIssue>();

        // The scan runs on a thread-pool thread so file probing does not block the caller; the
        // list is only read after the await completes.
        await Task.Run(() =>
        {
            // Check for missing critical DLLs
            issues.AddRange(CheckMissingCriticalDlls(progress, cancellationToken));
        });

        return issues;
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Check for missing critical Windows DLLs
    /// </summary>
    private List<SystemIssue> CheckMissingCriticalDlls(IProgress<string>? progress, CancellationToken cancellationToken)
    {
        var issues = new List<SystemIssue>();

        // Set order is not guaranteed, so the order of reported issues is not stable between
        // builds.
        foreach (var dll in _criticalDlls)
        {
            // Cancellation stops the loop quietly and returns the issues found so far instead of
            // throwing.
            if (cancellationToken.IsCancellationRequested)
                break;

            bool found = false;
            string? foundPath = null;
            bool wowMissing = false;

            // On 64-bit systems, check both System32 and SysWOW64
            if (Is64BitOS && _wow64Dlls.Contains(dll))
            {
                // Check SysWOW64 first (32-bit DLLs)
                var wowPath = Path.Combine(SysWow64Path, dll);
                // The 32-bit copy must be in SysWOW64 and the 64-bit copy in System32, so a miss
                // here reports the DLL missing whatever System32 holds.
                wowMissing = !File.Exists(wowPath);
            }

            // Check System32 (64-bit DLLs, or the only copy on a 32-bit system)
            if (!wowMissing)
            {
                var systemPath = Path.Combine(System32Path, dll);
                if (File.Exists(systemPath))
                {
                    found = true;
                    foundPath = systemPath;
                }
            }

            // A DLL missing from System32, or from SysWOW64 where both copies are needed, is
            // reported once with Critical severity.
            if (!found)
            {
                // Critical DLLs should never be missing
                issues.Add(new SystemIssue
                {
                    Title = $"Critical DLL Missing: {dll}",
                    Description = $"The critical system DLL {dll} is missing from System32 or SysWOW64",
                    Severity = IssueSeverity.Critical,
                    Category = IssueCategory.DllMissing,
                    AffectedComponent = dll,
                    SuggestedFix = "Run system file checker: sfc /scannow"
                });
            }
            else
            {
                Log.Debug("[SCAN] Found critical DLL: {Dll} at {Path}", dll, foundPath);
            }
        }

        return issues;
    }

    #endregion
}
