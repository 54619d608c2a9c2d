/*
 * Repairs the .NET Framework in two stages: it enables 3.5 through DISM when detection reports it
 * missing, then downloads and runs the 4.8 web installer when 4.8 is missing or not compliant.
 * Detection runs before each stage, and a stage starts only if the one before it succeeded. Each
 * stage produces a DotNetRepairResult. RepairAsync merges these into one, so the repair count and
 * the restart flag add up across stages.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using VCRedistFix.Helpers;
using Serilog;

namespace VCRedistFix.Services;

/// <summary>
/// A mutable result that RepairAsync and InstallNetFramework48Async fill in and that RepairAsync
/// merges between stages.
/// </summary>
public sealed class DotNetRepairResult
{
    public bool Success { get; set; }

    public bool RestartRequired { get; set; }

    /// <summary>
    /// The number of stages that succeeded, from 0 to 2: enabling 3.5 adds 1 and a successful 4.8
    /// install adds 1.
    /// </summary>
    public int RepairedComponents { get; set; }

    /// <summary>
    /// Set only on the failure paths; stays null when Success is true.
    /// </summary>
    public string? ErrorMessage { get; set; }
}

public class DotNetRepairService : IDotNetRepairService
{
    private const string NetFx48InstallerUrl = "https://go.microsoft.com/fwlink/?linkid=2088631";
    /// <summary>
    /// Called twice per repair, once before and once after the 3.5 stage.
    /// </summary>
    private readonly IDotNetDetectionService _dotNetDetectionService;

    public DotNetRepairService(IDotNetDetectionService dotNetDetectionService)
    {
        _dotNetDetectionService = dotNetDetectionService;
    }


    /// <summary>
    /// For example, if 3.5 is missing and 4.8 is installed and compliant, DISM runs once and the
    /// result is Success true with RepairedComponents 1. RestartRequired then depends on the DISM
    /// output text.
    /// </summary>
    public async Task<DotNetRepairResult> RepairAsync(
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var result = new DotNetRepairResult { Success = true };

        var detection = await _dotNetDetectionService.DetectAsync();
        if (!detection.IsAvailable)
        {
            // A new result is returned because nothing has been changed yet.
            return new DotNetRepairResult
            {
                Success = false,
                ErrorMessage = ".NET Framework 检测不可用：" + detection.UnavailableReason,
            };
        }

        var net35 = DotNetRuntimeHelper.GetNet35(detection.Versions);
        // 3.5 is enabled before 4.8 is checked; a failure here returns at once and 4.8 is not
        // attempted.
        if (!net35.IsInstalled)
        {
            progress?.Report("正在启用 .NET Framework 3.5...");
            var (success, output) = await DismHelper.RunDismCommandAsync(
                "/Online /Enable-Feature /FeatureName:NetFx3 /All /NoRestart",
                progress,
                cancellationToken);

            if (!success)
            {
                result.Success = false;
                result.ErrorMessage = "启用 .NET Framework 3.5 失败。";
                Log.Warning(".NET Framework 3.5 enable feature failed: {Output}", output);
                return result;
            }

            result.RepairedComponents++;
            // DISM exit status does not report the restart, so its text output is searched
            // instead.
            result.RestartRequired |= OutputRequiresRestart(output);
        }

        // Detection is rerun so the 4.8 decision reflects state after enabling 3.5.
        detection = await _dotNetDetectionService.DetectAsync();
        if (!detection.IsAvailable)
        {
            // The count and restart flag are carried over, so the caller still learns that 3.5 was
            // enabled even though 4.8 could not be checked.
            return new DotNetRepairResult
            {
                Success = false,
                RestartRequired = result.RestartRequired,
                RepairedComponents = result.RepairedComponents,
                ErrorMessage = ".NET Framework 修复后检测不可用：" + detection.UnavailableReason,
            };
        }

        var net48 = DotNetRuntimeHelper.GetNet48(detection.Versions);
        // An installed but non-compliant 4.8 also runs the installer, which then acts as a repair.
        if (!net48.IsInstalled || !net48.IsCompliant)
        {
            progress?.Report("正在安装或修复 .NET Framework 4.8...");
            var installResult = await InstallNetFramework48Async(progress, cancellationToken);
            if (!installResult.Success)
            {
                // On install failure the 3.5 repair count and restart flag already gathered are
                // kept, so the caller still learns of a pending restart.
                installResult.RestartRequired |= result.RestartRequired;
                installResult.RepairedComponents += result.RepairedComponents;
                return installResult;
            }
            result.RepairedComponents += installResult.RepairedComponents;
            result.RestartRequired |= installResult.RestartRequired;
        }

        result.Success = true;
        return result;
    }

    /// <summary>
    /// Downloads the installer to a temp file, runs it quietly with elevation and maps its exit
    /// code to a result. Every failure, including cancellation, is returned as a failed result
    /// rather than thrown, because the catch below takes any exception.
    /// </summary>
    private async Task<DotNetRepairResult> InstallNetFramework48Async(
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        // A fresh GUID name keeps concurrent or leftover downloads from colliding.
        var installerPath = Path.Combine(Path.GetTempPath(), $"ndp48-web-{Guid.NewGuid():N}.exe");
        try
        {
            progress?.Report("正在下载 .NET Framework 4.8 安装程序...");
            using var httpClient = new HttpClient();
            using var response = await httpClient.GetAsync(NetFx48InstallerUrl, cancellationToken);
            // A non-success HTTP status throws here; the catch turns the exception message into
            // the failed result.
            response.EnsureSuccessStatusCode();

            // The braces close both streams before the installer starts, so the file is fully
            // written and no longer held open when it is executed.
            await using (var input = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var output = File.Create(installerPath))
            {
                await input.CopyToAsync(output, cancellationToken);
            }

            progress?.Report("正在执行 .NET Framework 4.8 安装程序...");
            // The runas verb takes effect only with UseShellExecute true. If the elevation prompt
            // is declined, Process.Start throws and the catch reports the failure.
            var startInfo = new ProcessStartInfo
            {
                FileName = installerPath,
                Arguments = "/q /norestart",
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            };

            using var process = Process.Start(startInfo);
            // With shell execution, Process.Start can return null when no new process is started.
            if (process == null)
            {
                return new DotNetRepairResult
                {
                    Success = false,
                    ErrorMessage = ".NET Framework 4.8 安装程序启动失败。",
                };
            }

            // Cancelling stops the wait only; the installer process keeps running.
            await process.WaitForExitAsync(cancellationToken);
            // 1641 and 3010 are the standard Windows Installer codes for success with a restart
            // started or required.
            bool success = process.ExitCode is 0 or 1641 or 3010;
            if (success)
            {
                return new DotNetRepairResult
                {
                    Success = true,
                    RestartRequired = process.ExitCode is 1641 or 3010,
                    RepairedComponents = 1,
                };
            }

            // Any other exit code is treated as a failure and included in the message.
            Log.Warning(".NET Framework 4.8 installer exited with code {ExitCode}", process.ExitCode);
            return new DotNetRepairResult
            {
                Success = false,
                ErrorMessage = $".NET Framework 4.8 安装失败，退出码 {process.ExitCode}。",
            };
        }
        catch (Exception ex)
        {
            Log.Error(ex, ".NET Framework 4.8 installation failed");
            return new DotNetRepairResult
            {
                Success = false,
                ErrorMessage = ex.Message,
            };
        }
        finally
        {
            // Deletion errors are logged only, so cleanup never masks the install result.
            try
            {
                if (File.Exists(installerPath))
                    File.Delete(installerPath);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to delete temporary .NET installer: {Path}", installerPath);
            }
        }
    }

    /// <summary>
    /// For example, text ending in "Restart Windows to complete this operation." returns true,
    /// while null or blank output returns false.
    /// </summary>
    private static bool OutputRequiresRestart(string? output)
    {
        if (string.IsNullOrWhiteSpace(output))
            return false;

        string lower = output.ToLowerInvariant();
        // Matched case-insensitively, including the Chinese phrase for localised DISM output.
        return lower.Contains("restart") || lower.Contains("reboot") || lower.Contains("重新启动");
    }
}
