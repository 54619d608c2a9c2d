using System.Text;
using Serilog;

namespace VCRedistFix.Helpers;

/// <summary>
/// Runs dism.exe and sfc.exe from System32. Both need administrator rights.
/// </summary>
public static class DismHelper
{
    private static string DismPath => Path.Combine(Environment.SystemDirectory, "dism.exe");

    private static string SfcPath => Path.Combine(Environment.SystemDirectory, "sfc.exe");

    /// <summary>
    /// Output holds the console text, which callers search for restart hints. Exit code 3010
    /// (done, restart pending) counts as success.
    /// </summary>
    public static async Task<(bool Success, string Output)> RunDismCommandAsync(
        string arguments,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        Log.Information("Running DISM {Arguments}", arguments);
        try
        {
            var (exitCode, output) = await ProcessRunner.RunAsync(DismPath, arguments, progress, cancellationToken);
            if (exitCode is not (0 or 3010))
            {
                Log.Warning("DISM {Arguments} exited with code {ExitCode}", arguments, exitCode);
            }

            return (exitCode is 0 or 3010, output);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Error(ex, "DISM could not be started");
            return (false, "无法启动 DISM：" + ex.Message);
        }
    }

    /// <summary>
    /// DISM RestoreHealth runs first so that sfc /scannow can take good copies from the repaired
    /// component store. The tuple is SFC first, then DISM.
    /// </summary>
    public static async Task<(bool SfcSuccess, bool DismSuccess)> RepairSystemFilesAsync(
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        progress?.Report("正在运行 DISM /RestoreHealth 修复组件存储...");
        var (dismSuccess, _) = await RunDismCommandAsync("/Online /Cleanup-Image /RestoreHealth", progress, cancellationToken);

        progress?.Report("正在运行 sfc /scannow 修复受保护的系统文件...");
        var (sfcExitCode, _) = await RunSfcAsync("/scannow", progress, cancellationToken);

        Log.Information("System file repair finished: DISM success={Dism}, SFC exit code={Sfc}", dismSuccess, sfcExitCode);
        return (sfcExitCode == 0, dismSuccess);
    }

    /// <summary>
    /// True when sfc /verifyonly exits with 0 and does not report an integrity violation.
    /// </summary>
    public static async Task<bool> VerifySystemFilesAsync(
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        progress?.Report("正在运行 sfc /verifyonly 校验受保护的系统文件...");
        var (exitCode, output) = await RunSfcAsync("/verifyonly", progress, cancellationToken);
        var reportsViolation = output.Contains("found integrity violations", StringComparison.OrdinalIgnoreCase);
        return exitCode == 0 && !reportsViolation;
    }

    /// <summary>
    /// sfc writes UTF-16 text when its output is redirected. A tool that cannot be started gives
    /// exit code -1.
    /// </summary>
    private static async Task<(int ExitCode, string Output)> RunSfcAsync(
        string arguments,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        Log.Information("Running sfc {Arguments}", arguments);
        try
        {
            return await ProcessRunner.RunAsync(SfcPath, arguments, progress, cancellationToken, Encoding.Unicode);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Error(ex, "sfc could not be started");
            return (-1, "无法启动 SFC：" + ex.Message);
        }
    }
}
