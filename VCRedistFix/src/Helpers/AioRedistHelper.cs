using Serilog;
using VCRedistFix.Models;

namespace VCRedistFix.Helpers;

/// <summary>
/// The all-in-one Visual C++ runtime installer (VisualCppRedist_AIO_x86_x64.exe). It is not
/// shipped with the app; it has to be placed in the Resources folder beside the executable.
/// </summary>
public static class AioRedistHelper
{
    private const string AioToolFileName = "VisualCppRedist_AIO_x86_x64.exe";

    /// <summary>
    /// /ai installs or repairs every runtime silently.
    /// </summary>
    private const string SilentRepairAllArguments = "/ai";

    private static string AioToolPath =>
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", AioToolFileName);

    public static bool IsAioToolAvailable => File.Exists(AioToolPath);

    /// <summary>
    /// Success means the tool exited with code 0.
    /// </summary>
    public static async Task<InstallationResult> RepairAllAsync(
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (!IsAioToolAvailable)
        {
            return new InstallationResult
            {
                Success = false,
                ExitCode = -1,
                ErrorMessage = "未找到内置 Visual C++ AIO 修复工具。"
            };
        }

        Log.Information("Running Visual C++ AIO tool {Path} {Arguments}", AioToolPath, SilentRepairAllArguments);
        try
        {
            var (exitCode, output) = await ProcessRunner.RunAsync(AioToolPath, SilentRepairAllArguments, progress, cancellationToken);
            if (exitCode != 0)
            {
                Log.Warning("Visual C++ AIO tool exited with code {ExitCode}", exitCode);
            }

            return new InstallationResult
            {
                Success = exitCode == 0,
                ExitCode = exitCode,
                Message = exitCode == 0 ? "Visual C++ 运行库修复完成。" : string.Empty,
                ErrorMessage = exitCode == 0 ? null : $"Visual C++ AIO 修复工具失败，退出码 {exitCode}。",
                LogOutput = output
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Error(ex, "Visual C++ AIO tool could not be started");
            return new InstallationResult
            {
                Success = false,
                ExitCode = -1,
                ErrorMessage = "无法启动 Visual C++ AIO 修复工具：" + ex.Message,
                Exception = ex
            };
        }
    }
}
