/*
 * Reports which DirectX DLLs exist in the system folders and gives a remedy for the ones that do
 * not. Detection runs on the thread pool and probes every entry of the Components table in each
 * system folder that matches the OS bitness, producing one DirectXComponent per file per folder.
 * RepairAsync installs nothing: it runs detection again and turns the missing entries into a
 * message that names them and says which kind of source restores them. Off Windows, detection
 * yields an empty list and repair returns a fixed failure.
 */
using System.Diagnostics;
using Serilog;
using VCRedistFix.Models;

namespace VCRedistFix.Services;

/// <summary>
/// Detects DirectX runtime files in the system folders of both bitnesses. No DirectX package is
/// bundled, so repair only rechecks and tells the user what is still missing.
/// </summary>
public class DirectXService : IDirectXService
{
    /// <summary>
    /// Files probed per bitness. Legacy entries belong to the DirectX End-User Runtimes (June
    /// 2010); the rest ship with Windows.
    /// </summary>
    private static readonly (string Name, string FileName, string Description, bool IsLegacy)[] Components =
    {
        ("D3DX9", "d3dx9_43.dll", "Direct3D 9 扩展库，旧版游戏常用", true),
        ("D3DX10", "d3dx10_43.dll", "Direct3D 10 扩展库", true),
        ("D3DX11", "d3dx11_43.dll", "Direct3D 11 扩展库", true),
        ("D3DCompiler_43", "d3dcompiler_43.dll", "旧版着色器编译器", true),
        ("XInput1_3", "xinput1_3.dll", "旧版 XInput 手柄输入", true),
        ("XAudio2_7", "xaudio2_7.dll", "旧版 XAudio2 音频", true),
        ("X3DAudio1_7", "x3daudio1_7.dll", "旧版 3D 音频", true),
        ("Direct3D 9", "d3d9.dll", "Direct3D 9 运行时", false),
        ("Direct3D 11", "d3d11.dll", "Direct3D 11 运行时", false),
        ("Direct3D 12", "d3d12.dll", "Direct3D 12 运行时", false),
        ("DXGI", "dxgi.dll", "DirectX 图形基础结构", false),
        ("D3DCompiler_47", "d3dcompiler_47.dll", "着色器编译器", false),
        ("XInput1_4", "xinput1_4.dll", "XInput 手柄输入", false),
        ("XAudio2_9", "xaudio2_9.dll", "XAudio2 音频", false),
        ("DirectSound", "dsound.dll", "DirectSound 音频", false),
        ("DirectDraw", "ddraw.dll", "DirectDraw 二维图形", false)
    };

    /// <summary>
    /// Task.Run keeps the file probing and version reads off the caller's thread, for example the
    /// UI thread.
    /// </summary>
    public Task<List<DirectXComponent>> DetectInstalledComponentsAsync()
    {
        return Task.Run(Detect);
    }

    public async Task<DirectXRepairResult> RepairAsync()
    {
        // This check must come first. Otherwise the empty list that Detect returns off Windows
        // would be reported as a successful recheck of zero components.
        if (!OperatingSystem.IsWindows())
        {
            return new DirectXRepairResult(false, "DirectX 检测仅在 Windows 上可用，未执行复检。", Array.Empty<string>(), Array.Empty<string>());
        }

        try
        {
            // Nothing is installed here: the repair is a recheck, and the message says what the
            // user must install.
            var components = await DetectInstalledComponentsAsync();
            // checkedNames lists every probed component, present or not. On 64-bit Windows that is
            // 16 table entries times 2 folders, so 32 names such as "D3DX9 x64" and "D3DX9 x86".
            var checkedNames = components.Select(component => component.Name).ToArray();
            var missing = components.Where(component => !component.IsInstalled).ToList();
            var unresolvedNames = missing.Select(component => component.Name).ToArray();
            // Success means that no probed file is missing, nothing more.
            if (missing.Count == 0)
            {
                return new DirectXRepairResult(true, $"DirectX 复检完成，已检查 {checkedNames.Length} 个组件，未发现缺失。", checkedNames, unresolvedNames);
            }

            // The message is assembled from parts. For example, if only "XInput1_3 x86" is
            // missing, the count is 1 and only the End-User Runtimes hint is added. If d3d12.dll
            // is also missing, the hint about system components follows as well.
            var message = $"DirectX 复检后仍缺少 {missing.Count} 个组件：{string.Join("、", unresolvedNames)}。当前应用未附带 DirectX 安装包，";
            message += missing.Any(component => component.IsLegacyRuntime)
                ? "旧版组件请安装 Microsoft DirectX End-User Runtimes (June 2010)，"
                : string.Empty;
            message += missing.Any(component => !component.IsLegacyRuntime)
                ? "系统自带组件请通过 Windows 更新或系统文件修复（SFC/DISM）恢复，"
                : string.Empty;
            message += "然后重新扫描确认。";
            // The recheck itself worked, but the result is false because files are still missing.
            return new DirectXRepairResult(false, message, checkedNames, unresolvedNames);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[DIRECTX] Recheck failed");
            // When the recheck throws, both name lists are empty because nothing was reliably
            // checked.
            return new DirectXRepairResult(false, "DirectX 复检失败：" + ex.Message, Array.Empty<string>(), Array.Empty<string>());
        }
    }

    private static List<DirectXComponent> Detect()
    {
        var components = new List<DirectXComponent>();
        if (!OperatingSystem.IsWindows())
        {
            Log.Information("[DIRECTX] Not Windows, nothing to probe");
            return components;
        }

        // On 64-bit Windows System32 holds the x64 files and SysWOW64 the x86 ones; a 32-bit
        // Windows has only System32. The architecture is part of the name so every component
        // name stays unique.
        var folders = new List<(string Folder, string Architecture)>();
        // The bitness label ends up in each component's Name, so the same DLL from both folders
        // gives two distinct entries.
        if (Environment.Is64BitOperatingSystem)
        {
            folders.Add((Environment.GetFolderPath(Environment.SpecialFolder.System), "x64"));
            folders.Add((Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), "x86"));
        }
        else
        {
            folders.Add((Environment.GetFolderPath(Environment.SpecialFolder.System), "x86"));
        }

        // Results are grouped by folder and then follow the table order.
        foreach (var (folder, architecture) in folders)
        {
            foreach (var (name, fileName, description, isLegacy) in Components)
            {
                var path = Path.Combine(folder, fileName);
                // File.Exists also returns false when the path cannot be accessed, so such a file
                // is reported as missing.
                var installed = File.Exists(path);
                // Version and FilePath are filled only for files that exist; for an absent file
                // the description names the folder that was searched.
                components.Add(new DirectXComponent
                {
                    Name = $"{name} {architecture}",
                    DisplayName = $"{name} ({architecture})",
                    IsInstalled = installed,
                    Version = installed ? TryGetVersion(path) : null,
                    FilePath = installed ? path : null,
                    Architecture = architecture,
                    IsLegacyRuntime = isLegacy,
                    Status = installed ? InstallationStatus.Installed : InstallationStatus.Missing,
                    Description = installed
                        ? $"{description}（{fileName}）"
                        : $"{description}：未在 {folder} 中找到 {fileName}。"
                });
            }
        }

        // Logs the found and total counts, e.g. 30/32 on 64-bit Windows with two files absent.
        Log.Information("[DIRECTX] {Installed}/{Total} components found", components.Count(c => c.IsInstalled), components.Count);
        return components;
    }

    private static string? TryGetVersion(string path)
    {
        try
        {
            // FileVersion is null when the file has no version resource, so an existing file can
            // still have a null Version.
            return FileVersionInfo.GetVersionInfo(path).FileVersion;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }
}
