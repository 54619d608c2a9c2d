using Serilog;
using VCRedistFix.Models;

namespace VCRedistFix.Helpers;

/// <summary>
/// Runs msiexec quietly to install or repair one package. Each call returns a new result the
/// caller may change.
/// </summary>
public static class MsiHelper
{
    /// <summary>
    /// /qn shows no UI and /norestart never reboots the machine. The path is quoted so spaces
    /// survive.
    /// </summary>
    public static Task<InstallationResult> InstallMsiAsync(
        string msiPath,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
        => RunMsiExecAsync($"/i \"{msiPath}\" /qn /norestart", msiPath, progress, cancellationToken);

    /// <summary>
    /// /fa reinstalls every file of the package whatever its version.
    /// </summary>
    public static Task<InstallationResult> RepairMsiAsync(
        string msiPath,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
        => RunMsiExecAsync($"/fa \"{msiPath}\" /qn /norestart", msiPath, progress, cancellationToken);

    private static async Task<InstallationResult> RunMsiExecAsync(
        string arguments,
        string msiPath,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        Log.Information("Running msiexec {Arguments}", arguments);
        // Cancellation passes through to the caller. Any other exception becomes a failed result
        // with ExitCode -1 instead of being thrown.
        try
        {
            // Full path from the system directory, so no other msiexec on the search path is
            // picked up.
            var (exitCode, output) = await ProcessRunner.RunAsync(
                Path.Combine(Environment.SystemDirectory, "msiexec.exe"),
                arguments,
                progress,
                cancellationToken);

            // 1641 and 3010 are the Windows Installer codes for success with a restart started or
            // required.
            var success = exitCode is 0 or 1641 or 3010;
            if (!success)
            {
                Log.Warning("msiexec for {Msi} exited with code {ExitCode}", msiPath, exitCode);
            }

            // Message is empty on failure and ErrorMessage is null on success.
            return new InstallationResult
            {
                Success = success,
                ExitCode = exitCode,
                Message = success ? $"{Path.GetFileName(msiPath)} 处理完成。" : string.Empty,
                ErrorMessage = success ? null : $"Windows Installer 处理 {Path.GetFileName(msiPath)} 失败，退出码 {exitCode}。",
                LogOutput = $"msiexec {arguments}{Environment.NewLine}退出码 {exitCode}{Environment.NewLine}{output}"
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Error(ex, "msiexec could not be started for {Msi}", msiPath);
            return new InstallationResult
            {
                Success = false,
                ExitCode = -1,
                ErrorMessage = "无法启动 Windows Installer：" + ex.Message,
                Exception = ex
            };
        }
    }
}
