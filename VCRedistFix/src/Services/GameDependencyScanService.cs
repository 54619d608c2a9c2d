/*
 * Serves two separate jobs. Discovery walks the processes of the user's session and proposes
 * executables that lie under a launcher's game folders or own a window covering a whole monitor;
 * each one must pass the same validator as a manual pick. Scanning validates the chosen
 * executables, adds the top-level DLLs of their folders, parses each module with PeModuleReader
 * and resolves each distinct import, first in the module's folder and then in the system folders
 * that match its machine type. Missing, unreadable or invalid files become issues; cancellation
 * surfaces as OperationCanceledException.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Serilog;
using VCRedistFix.Models;

namespace VCRedistFix.Services;

/// <summary>
/// Finds running games and reads, without loading or running anything, the PE imports of the
/// chosen executables and of the top-level DLLs in their game folders. Each import is looked up
/// in the importing module's folder, the game folder and the system folders for its bitness.
/// </summary>
public class GameDependencyScanService : IGameDependencyScanService
{
    /// <summary>
    /// Upper bound on parsed modules, so a folder holding thousands of DLLs cannot stall the scan.
    /// </summary>
    private const int MaxModuleCount = 2000;

    /// <summary>
    /// Searched after the module's own folder for x64 and ARM64 modules. Blank and duplicate
    /// entries have already been removed.
    /// </summary>
    private readonly IReadOnlyList<string> _nativeSystemDirectories;

    /// <summary>
    /// Searched after the module's own folder for x86 modules.
    /// </summary>
    private readonly IReadOnlyList<string> _x86SystemDirectories;

    /// <summary>
    /// The system folders searched for 64-bit and for 32-bit modules. Null means the real ones:
    /// System32 (SysWOW64 for 32-bit modules on 64-bit Windows) followed by the Windows folder.
    /// </summary>
    public GameDependencyScanService(
        IReadOnlyList<string>? nativeSystemDirectories = null,
        IReadOnlyList<string>? x86SystemDirectories = null)
    {
        // The Windows folder comes last in both lists, so a file that exists in both System32 (or
        // SysWOW64) and the Windows folder resolves to the system folder copy.
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // GetFolderPath returns an empty string for a folder the machine lacks, and Clean drops
        // such entries along with duplicates.
        _nativeSystemDirectories = Clean(nativeSystemDirectories
            ?? new[] { Environment.GetFolderPath(Environment.SpecialFolder.System), windows });
        _x86SystemDirectories = Clean(x86SystemDirectories
            ?? new[] { Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), windows });
    }

    public Task<GameExecutableDiscoveryResult> DiscoverRunningExecutablesAsync(CancellationToken cancellationToken)
    {
        // Returns at once off Windows, so none of the Windows-only calls inside Discover are
        // reached.
        if (!OperatingSystem.IsWindows())
        {
            return Task.FromResult(new GameExecutableDiscoveryResult());
        }

        // Passing the token to Task.Run as well means a token already cancelled yields a cancelled
        // task without running Discover.
        return Task.Run(() => Discover(cancellationToken), cancellationToken);
    }

    public Task<GameDependencyScanResult> ScanAsync(IReadOnlyList<string> executablePaths, CancellationToken cancellationToken)
    {
        // Checked before Task.Run so a null list throws straight to the caller instead of faulting
        // the returned task.
        ArgumentNullException.ThrowIfNull(executablePaths);
        return Task.Run(() => Scan(executablePaths, cancellationToken), cancellationToken);
    }

    private GameDependencyScanResult Scan(IReadOnlyList<string> executablePaths, CancellationToken cancellationToken)
    {
        // Non-fatal problems. Any entry sets IsComplete to false, and the entries are joined with
        // spaces into IncompleteReason.
        var incompleteReasons = new List<string>();
        var modulePaths = new List<(string Path, bool IsExecutable)>();
        // Holds normalized paths case-insensitively for executables and DLLs alike, so a file
        // reached twice is listed and parsed only once.
        var seenModules = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var executables = new List<string>();
        var gameDirectories = new List<string>();
        // Every path is validated again: a file accepted at selection may have been replaced.
        foreach (var path in executablePaths)
        {
            var validation = GameExecutableValidator.Validate(path);
            // A single invalid path aborts the whole scan. Nothing is parsed, and the result
            // carries only that file's name, its error and its path.
            if (!validation.IsValid)
            {
                return new GameDependencyScanResult
                {
                    IsExecutableValid = false,
                    IncompleteReason = $"{Path.GetFileName(validation.NormalizedPath)}：{validation.ErrorMessage}",
                    ExecutablePath = validation.NormalizedPath
                };
            }

            // Duplicate executables are dropped, but their game folder is still recorded below.
            if (seenModules.Add(validation.NormalizedPath))
            {
                executables.Add(validation.NormalizedPath);
                modulePaths.Add((validation.NormalizedPath, true));
            }

            // Two executables in the same folder contribute that folder only once.
            if (!gameDirectories.Contains(validation.GameDirectory, StringComparer.OrdinalIgnoreCase))
            {
                gameDirectories.Add(validation.GameDirectory);
            }
        }

        foreach (var directory in gameDirectories)
        {
            try
            {
                // Only the top folder is listed, and it is sorted so the module order, and so the
                // truncation below, is the same on every run.
                foreach (var dll in Directory.EnumerateFiles(directory, "*.dll", SearchOption.TopDirectoryOnly).Order(StringComparer.OrdinalIgnoreCase))
                {
                    if (seenModules.Add(dll))
                    {
                        modulePaths.Add((dll, false));
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                // A folder that cannot be listed is recorded as a reason, and the other folders
                // are still processed.
                incompleteReasons.Add($"无法列出游戏目录 {directory} 中的 DLL：{ex.Message}");
            }
        }

        // Executables are added before any DLL, so truncation drops only DLLs. For example, 1
        // executable plus 2,100 DLLs makes 2,101 modules; the executable and the first 1,999 DLLs
        // in sorted order are kept.
        if (modulePaths.Count > MaxModuleCount)
        {
            incompleteReasons.Add($"模块数量超过 {MaxModuleCount} 个上限，仅解析了前 {MaxModuleCount} 个。");
            modulePaths = modulePaths.Take(MaxModuleCount).ToList();
        }

        var modules = new List<GameModuleRecord>();
        var resolutions = new List<GameDependencyResolution>();
        var issues = new List<GameDependencyIssue>();
        // Shared by all modules of this scan and keyed by resolved path. A DLL such as a system
        // file imported by hundreds of modules is opened and parsed only once.
        var dependencyChecks = new Dictionary<string, (GameDependencyResolutionStatus Status, string? Failure)>(StringComparer.OrdinalIgnoreCase);
        foreach (var (modulePath, isExecutable) in modulePaths)
        {
            // Checked once per module; the exception ends the task as cancelled and no partial
            // result is returned.
            cancellationToken.ThrowIfCancellationRequested();
            var moduleName = Path.GetFileName(modulePath);
            var status = CheckModule(modulePath, out var data, out var failure);
            // A module record is written for every module, readable or not, so Modules and
            // ScannedModulePaths always have one entry per parsed path.
            modules.Add(new GameModuleRecord
            {
                ModuleName = moduleName,
                ModulePath = modulePath,
                IsExecutable = isExecutable,
                IsReadable = status != GameDependencyResolutionStatus.Unreadable,
                IsValidPe = status == GameDependencyResolutionStatus.Resolved,
                Machine = data?.MachineDisplay ?? string.Empty,
                Imports = data?.Imports ?? Array.Empty<GameModuleImport>(),
                Diagnostic = failure ?? (data is { Diagnostics.Count: > 0 } ? string.Join(" ", data.Diagnostics) : null)
            });

            // Without parsed data the imports cannot be known, so the module itself becomes the
            // issue: Error for an executable, Warning for a DLL. It adds no resolutions.
            if (data is null)
            {
                issues.Add(new GameDependencyIssue
                {
                    Kind = status == GameDependencyResolutionStatus.Unreadable
                        ? GameDependencyIssueKind.UnreadableModule
                        : GameDependencyIssueKind.InvalidPeModule,
                    SourceModuleName = moduleName,
                    SourceModulePath = modulePath,
                    DependencyName = moduleName,
                    ResolvedPath = modulePath,
                    ResolutionStatus = status,
                    Severity = isExecutable ? GameDependencySeverity.Error : GameDependencySeverity.Warning,
                    Recommendation = $"{failure} 请在游戏平台中验证游戏文件完整性，或重新安装游戏。"
                });
                continue;
            }

            // Only top-level DLLs are read, so a module's own folder is its game folder.
            var systemDirectories = GetSystemDirectories(data.Machine);
            // The module's folder comes first, so a game's bundled copy wins over a system copy.
            // Distinct keeps the first occurrence, so a module that itself sits in a system folder
            // does not search that folder twice. An unknown machine type leaves only the module's
            // folder.
            var searchDirectories = new[] { Path.GetDirectoryName(modulePath)! }
                .Concat(systemDirectories ?? Array.Empty<string>())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Per-module key of import kind and name. "Import:foo.dll" and
            // "DelayLoadImport:foo.dll" both resolve, but a repeated "Import:FOO.DLL" is skipped.
            var seenImports = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var import in data.Imports)
            {
                if (!seenImports.Add(import.ImportKind + ":" + import.DependencyName))
                {
                    continue;
                }

                // A null system folder list is what marks the module's machine type as unknown.
                var resolution = Resolve(import, moduleName, modulePath, searchDirectories, systemDirectories is null, dependencyChecks);
                resolutions.Add(resolution);
                // Found files and API-set contracts count as satisfied and produce no issue.
                if (resolution.ResolutionStatus is GameDependencyResolutionStatus.Resolved or GameDependencyResolutionStatus.ApiSetContract)
                {
                    continue;
                }

                issues.Add(new GameDependencyIssue
                {
                    Kind = resolution.ResolutionStatus switch
                    {
                        GameDependencyResolutionStatus.Missing => GameDependencyIssueKind.MissingDependency,
                        GameDependencyResolutionStatus.Unreadable => GameDependencyIssueKind.UnreadableModule,
                        GameDependencyResolutionStatus.InvalidPe => GameDependencyIssueKind.InvalidPeModule,
                        _ => GameDependencyIssueKind.UnresolvedImport
                    },
                    SourceModuleName = moduleName,
                    SourceModulePath = modulePath,
                    DependencyName = import.DependencyName,
                    ImportKind = import.ImportKind,
                    ResolvedPath = resolution.ResolvedPath,
                    ResolutionStatus = resolution.ResolutionStatus,
                    // A delay-loaded DLL is only needed when that code path runs.
                    Severity = import.ImportKind == GameImportKind.DelayLoadImport
                        ? GameDependencySeverity.Warning
                        : GameDependencySeverity.Error,
                    CheckedPaths = resolution.CheckedPaths,
                    Recommendation = resolution.Recommendation
                });
            }
        }

        Log.Information("[GAME SCAN] {Modules} modules, {Imports} imports, {Issues} issues", modules.Count, resolutions.Count, issues.Count);
        // The singular ExecutablePath and GameDirectory repeat the first entries of their lists,
        // or hold empty strings when there are none.
        return new GameDependencyScanResult
        {
            IsExecutableValid = true,
            IsComplete = incompleteReasons.Count == 0,
            IncompleteReason = incompleteReasons.Count == 0 ? null : string.Join(" ", incompleteReasons),
            ExecutablePath = executables.FirstOrDefault() ?? string.Empty,
            ExecutablePaths = executables,
            GameDirectory = gameDirectories.FirstOrDefault() ?? string.Empty,
            GameDirectories = gameDirectories,
            ScannedModulePaths = modules.Select(module => module.ModulePath).ToArray(),
            ScannedModuleCount = modules.Count,
            Modules = modules,
            Resolutions = resolutions,
            Issues = issues
        };
    }

    /// <summary>
    /// Resolves one import to a status, a recommendation and the paths that were tried. The check
    /// results of found files are cached in dependencyChecks.
    /// </summary>
    private static GameDependencyResolution Resolve(
        GameModuleImport import,
        string moduleName,
        string modulePath,
        IReadOnlyList<string> searchDirectories,
        bool unknownMachine,
        Dictionary<string, (GameDependencyResolutionStatus Status, string? Failure)> dependencyChecks)
    {
        var name = import.DependencyName;
        // API sets are contracts that the Windows loader maps to system DLLs; no file of that
        // name has to exist.
        if (name.StartsWith("api-ms-win-", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("ext-ms-win-", StringComparison.OrdinalIgnoreCase))
        {
            // An API-set import returns before any file lookup, so its CheckedPaths and
            // ResolvedPath keep their default values.
            return new GameDependencyResolution
            {
                SourceModuleName = moduleName,
                SourceModulePath = modulePath,
                DependencyName = name,
                ImportKind = import.ImportKind,
                ResolutionStatus = GameDependencyResolutionStatus.ApiSetContract,
                Recommendation = "由 Windows API-set 映射到系统实现，无需单独文件。"
            };
        }

        var checkedPaths = new List<string>();
        string? found = null;
        // The first hit stops the search, so checkedPaths holds the candidates tried up to and
        // including the hit. For example, an x64 module whose import exists only in System32
        // records the game-folder candidate and the System32 candidate; the Windows folder is
        // never tried.
        foreach (var directory in searchDirectories)
        {
            var candidate = Path.Combine(directory, name);
            checkedPaths.Add(candidate);
            if (File.Exists(candidate))
            {
                found = candidate;
                break;
            }
        }

        GameDependencyResolutionStatus status;
        string recommendation;
        // When the module's architecture is known, an import found nowhere is Missing and gets a
        // recommendation based on its name.
        if (found is null)
        {
            // Without a known bitness the system folders were not searched, so absence proves
            // nothing.
            status = unknownMachine ? GameDependencyResolutionStatus.Unresolved : GameDependencyResolutionStatus.Missing;
            recommendation = unknownMachine
                ? "模块架构未知，无法确定应检查的系统目录；请确认游戏与系统架构匹配。"
                : GetMissingRecommendation(name);
        }
        else
        {
            // The cache stores only the status and the failure text. The parsed data is discarded,
            // so the found file's own imports are not followed from here; top-level game DLLs are
            // scanned as modules in their own right.
            if (!dependencyChecks.TryGetValue(found, out var check))
            {
                check = (CheckModule(found, out _, out var failure), failure);
                dependencyChecks[found] = check;
            }

            status = check.Status;
            // A found file that opens and parses is Resolved. If it cannot be opened or is not a
            // valid PE file, the import's status carries that failure instead.
            recommendation = status switch
            {
                GameDependencyResolutionStatus.Resolved => "已找到依赖文件。",
                GameDependencyResolutionStatus.Unreadable => $"找到的依赖文件无法读取：{check.Failure} 请检查文件权限或是否被安全软件拦截。",
                _ => $"找到的依赖文件不是有效的 PE 模块：{check.Failure} 请重新安装提供该文件的游戏或运行库。"
            };
        }

        return new GameDependencyResolution
        {
            SourceModuleName = moduleName,
            SourceModulePath = modulePath,
            DependencyName = name,
            ImportKind = import.ImportKind,
            ResolvedPath = found,
            ResolutionStatus = status,
            CheckedPaths = checkedPaths,
            Recommendation = recommendation
        };
    }

    /// <summary>
    /// Opening the file first separates "cannot read" from "not a valid PE".
    /// </summary>
    private static GameDependencyResolutionStatus CheckModule(string path, out PeModuleData? data, out string? failure)
    {
        // Both outputs are reset first, so every failure path leaves data null.
        data = null;
        failure = null;
        try
        {
            // The stream is opened only to test access and is disposed at once. The wide sharing
            // flags avoid refusing a file that a running game still holds open for writing or
            // deletion.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
            or NotSupportedException or System.Security.SecurityException)
        {
            failure = "无法读取文件：" + ex.Message;
            return GameDependencyResolutionStatus.Unreadable;
        }

        // A file that opens but fails parsing is InvalidPe, with the reader's text as the failure.
        if (!PeModuleReader.TryRead(path, out var read, out var readFailure))
        {
            failure = readFailure;
            return GameDependencyResolutionStatus.InvalidPe;
        }

        data = read;
        return GameDependencyResolutionStatus.Resolved;
    }

    /// <summary>
    /// Null for an unknown machine type, whose system folder cannot be chosen.
    /// </summary>
    private IReadOnlyList<string>? GetSystemDirectories(ushort machine)
    {
        // These are the PE header machine values for x86, x64 and ARM64. An x86 module uses the
        // x86 list; x64 and ARM64 modules use the native list.
        return machine switch
        {
            0x014C => _x86SystemDirectories,
            0x8664 or 0xAA64 => _nativeSystemDirectories,
            _ => null
        };
    }

    private static string GetMissingRecommendation(string dependencyName)
    {
        // Lowercased so the prefix tests ignore case; "MSVCP140.dll" becomes "msvcp140.dll" and
        // gets the Visual C++ advice. The Visual C++ tests run first.
        var name = dependencyName.ToLowerInvariant();
        if (name.StartsWith("msvcp") || name.StartsWith("msvcr") || name.StartsWith("vcruntime") || name.StartsWith("vcomp") || name.StartsWith("concrt") || name == "ucrtbase.dll")
        {
            return "属于 Visual C++ 运行库，请到运行库修复页安装或修复 VC++ 运行库后重新扫描。";
        }

        // The "d3d" prefix covers d3dx9_43.dll, d3d11.dll and d3dcompiler_47.dll alike.
        if (name.StartsWith("xinput") || name.StartsWith("xaudio") || name.StartsWith("x3daudio") || name.StartsWith("d3d") || name == "dxgi.dll")
        {
            return "属于 DirectX 组件，请到 DirectX 修复页检查；旧版组件需安装 Microsoft DirectX End-User Runtimes (June 2010)。";
        }

        if (name == "mscoree.dll")
        {
            return "属于 .NET Framework，请到 .NET 修复页检查 .NET Framework 安装。";
        }

        // Fallback for any other name.
        return "未在游戏目录和系统目录中找到，请在游戏平台中验证游戏文件完整性，或安装游戏要求的运行组件。";
    }

    private static IReadOnlyList<string> Clean(IEnumerable<string> directories)
    {
        // Distinct keeps the first occurrence, so the given order, and with it the search order,
        // survives.
        return directories
            .Where(directory => !string.IsNullOrWhiteSpace(directory))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    [SupportedOSPlatform("windows")]
    private static GameExecutableDiscoveryResult Discover(CancellationToken cancellationToken)
    {
        // Launcher roots and fullscreen windows are gathered once before the process loop, so each
        // process is tested against the same snapshot.
        var steamRoots = GetSteamGameRoots();
        var epicRoots = GetEpicGameRoots();
        var fullscreenWindows = GetFullscreenWindows();
        var currentSession = Process.GetCurrentProcess().SessionId;
        var currentProcessId = Environment.ProcessId;
        var candidates = new List<GameExecutableCandidate>();
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var skipped = 0;

        // Each Process object is disposed at the end of its iteration, including on continue.
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string? imagePath;
                // Reading SessionId and opening the process can throw for a process that has just
                // exited, so both happen inside the try.
                try
                {
                    // Only the user's own session can hold a game the user is playing.
                    if (process.Id == currentProcessId || process.SessionId != currentSession)
                    {
                        continue;
                    }

                    imagePath = QueryImagePath(process.Id);
                }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
                {
                    // The process exited or its session could not be read.
                    imagePath = null;
                }

                // skipped counts processes whose path could not be read and, further down, those
                // that fail validation. This process, processes of other sessions and processes
                // matching no rule are not counted.
                if (string.IsNullOrWhiteSpace(imagePath))
                {
                    skipped++;
                    continue;
                }

                GameExecutableDiscoverySource source;
                GameExecutableConfidence confidence;
                string windowTitle;
                // The checks run in order, so an executable under a launcher root is High
                // confidence even without a fullscreen window. A fullscreen window alone needs
                // confirmation.
                if (IsUnderAny(imagePath, steamRoots))
                {
                    source = GameExecutableDiscoverySource.Steam;
                    confidence = GameExecutableConfidence.High;
                    // The fullscreen window's title is preferred; otherwise the main window title
                    // is used.
                    windowTitle = fullscreenWindows.TryGetValue(process.Id, out var title) ? title : SafeMainWindowTitle(process);
                }
                else if (IsUnderAny(imagePath, epicRoots))
                {
                    source = GameExecutableDiscoverySource.Epic;
                    confidence = GameExecutableConfidence.High;
                    windowTitle = fullscreenWindows.TryGetValue(process.Id, out var title) ? title : SafeMainWindowTitle(process);
                }
                else if (fullscreenWindows.TryGetValue(process.Id, out var fullscreenTitle))
                {
                    source = GameExecutableDiscoverySource.FullscreenWindow;
                    confidence = GameExecutableConfidence.NeedsConfirmation;
                    windowTitle = fullscreenTitle;
                }
                else
                {
                    // Not under any launcher root and without a fullscreen window: ignored without
                    // counting as skipped.
                    continue;
                }

                // Candidates pass the same validation as a manual selection.
                var validation = GameExecutableValidator.Validate(imagePath);
                if (!validation.IsValid)
                {
                    skipped++;
                    continue;
                }

                // When several processes run the same executable, the first one enumerated
                // supplies the ProcessId and the rest are dropped.
                if (!seenPaths.Add(validation.NormalizedPath))
                {
                    continue;
                }

                candidates.Add(new GameExecutableCandidate
                {
                    ProcessId = process.Id,
                    ExecutablePath = validation.NormalizedPath,
                    DisplayName = Path.GetFileName(validation.NormalizedPath),
                    WindowTitle = windowTitle,
                    DiscoverySource = source,
                    Confidence = confidence
                });
            }
        }

        Log.Information("[GAME SCAN] Discovery: {Candidates} candidates, {Skipped} skipped", candidates.Count, skipped);
        // Sorted by Confidence's enum value, then by file name ignoring case.
        return new GameExecutableDiscoveryResult
        {
            Candidates = candidates
                .OrderBy(candidate => candidate.Confidence)
                .ThenBy(candidate => candidate.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToArray(),
            SkippedProcessCount = skipped
        };
    }

    private static string SafeMainWindowTitle(Process process)
    {
        try
        {
            // MainWindowTitle throws InvalidOperationException once the process has exited; that
            // case yields an empty title.
            return process.MainWindowTitle;
        }
        catch (InvalidOperationException)
        {
            return string.Empty;
        }
    }

    private static bool IsUnderAny(string path, IReadOnlyList<string> roots)
    {
        // A separator is appended so that root "C:\Games\Foo" matches "C:\Games\Foo\a.exe" but not
        // "C:\Games\FooBar\a.exe". Either kind of trailing slash on the root is trimmed first.
        return roots.Any(root => path.StartsWith(root.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The steamapps\common folder of every Steam library listed in libraryfolders.vdf.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static IReadOnlyList<string> GetSteamGameRoots()
    {
        var libraries = new List<string>();
        try
        {
            // No key or a blank SteamPath means no Steam roots at all.
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
            var steamPath = key?.GetValue("SteamPath") as string;
            if (string.IsNullOrWhiteSpace(steamPath))
            {
                return libraries;
            }

            // GetFullPath turns the forward slashes the registry value may hold into backslashes.
            steamPath = Path.GetFullPath(steamPath);
            libraries.Add(steamPath);
            var vdf = Path.Combine(steamPath, "steamapps", "libraryfolders.vdf");
            if (File.Exists(vdf))
            {
                // Captures the quoted value that follows each "path" key in libraryfolders.vdf.
                foreach (Match match in Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"([^\"]+)\""))
                {
                    // The file escapes backslashes, so "D:\\SteamLibrary" becomes D:\SteamLibrary
                    // and later D:\SteamLibrary\steamapps\common.
                    libraries.Add(Path.GetFullPath(match.Groups[1].Value.Replace(@"\\", @"\")));
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException or NotSupportedException)
        {
            // On error the libraries read so far are kept and still returned.
            Log.Warning(ex, "[GAME SCAN] Steam libraries could not be read");
        }

        // The main Steam folder usually reappears in libraryfolders.vdf; Distinct removes the
        // duplicate.
        return libraries
            .Select(library => Path.Combine(library, "steamapps", "common"))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// The InstallLocation of every game in the Epic launcher's manifests.
    /// </summary>
    private static IReadOnlyList<string> GetEpicGameRoots()
    {
        var roots = new List<string>();
        // The manifests folder under the common application data folder, usually ProgramData.
        var manifests = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Epic", "EpicGamesLauncher", "Data", "Manifests");
        try
        {
            if (!Directory.Exists(manifests))
            {
                return roots;
            }

            foreach (var file in Directory.EnumerateFiles(manifests, "*.item"))
            {
                // Each manifest has its own try, so one malformed file is logged and skipped
                // without losing the others.
                try
                {
                    using var document = JsonDocument.Parse(File.ReadAllText(file));
                    if (document.RootElement.TryGetProperty("InstallLocation", out var location)
                        && location.ValueKind == JsonValueKind.String
                        && !string.IsNullOrWhiteSpace(location.GetString()))
                    {
                        // The install folder itself becomes a root, not a shared parent of several
                        // games.
                        roots.Add(Path.GetFullPath(location.GetString()!));
                    }
                }
                catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
                {
                    Log.Warning(ex, "[GAME SCAN] Epic manifest {File} could not be read", file);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            Log.Warning(ex, "[GAME SCAN] Epic manifests could not be listed");
        }

        return roots;
    }

    private static string? QueryImagePath(int processId)
    {
        // Limited query access is enough for QueryFullProcessImageName. If the process cannot be
        // opened at all, the result is null and the process is counted as skipped.
        var handle = OpenProcess(ProcessQueryLimitedInformation, false, processId);
        if (handle == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            var buffer = new StringBuilder(1024);
            // size passes the buffer capacity in characters and comes back as the number of
            // characters written.
            var size = buffer.Capacity;
            // Flags 0 asks for a Win32-style path. A failed call, including a path longer than the
            // buffer, yields null.
            return QueryFullProcessImageName(handle, 0, buffer, ref size) ? buffer.ToString(0, size) : null;
        }
        finally
        {
            // The handle is closed even when the query fails.
            CloseHandle(handle);
        }
    }

    /// <summary>
    /// Process id to title of each visible top-level window that covers its whole monitor. The
    /// desktop's own windows are left out.
    /// </summary>
    private static Dictionary<int, string> GetFullscreenWindows()
    {
        var windows = new Dictionary<int, string>();
        // The callback returns true in every branch, so enumeration always covers all top-level
        // windows.
        EnumWindows((window, _) =>
        {
            // Hidden windows, minimized windows and windows whose rectangle cannot be read are
            // skipped.
            if (!IsWindowVisible(window) || IsIconic(window) || !GetWindowRect(window, out var rect))
            {
                return true;
            }

            var className = new StringBuilder(256);
            GetClassName(window, className, className.Capacity);
            // Progman and WorkerW belong to the desktop and Shell_TrayWnd is the taskbar. Left in,
            // they could count as covering the whole monitor.
            if (className.ToString() is "Progman" or "WorkerW" or "Shell_TrayWnd")
            {
                return true;
            }

            var monitor = MonitorFromWindow(window, MonitorDefaultToNearest);
            // GetMonitorInfo requires the size field to be set before the call.
            var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
            if (monitor == IntPtr.Zero || !GetMonitorInfo(monitor, ref info))
            {
                return true;
            }

            // The window is compared with the full monitor rectangle rather than the work area, so
            // it must also cover the taskbar area. Each window is compared only with its own
            // monitor, which keeps the test correct on multi-monitor setups.
            if (rect.Left <= info.Monitor.Left && rect.Top <= info.Monitor.Top
                && rect.Right >= info.Monitor.Right && rect.Bottom >= info.Monitor.Bottom)
            {
                GetWindowThreadProcessId(window, out var processId);
                var title = new StringBuilder(512);
                GetWindowText(window, title, title.Capacity);
                // TryAdd keeps the first qualifying window of each process.
                windows.TryAdd((int)processId, title.ToString());
            }

            return true;
        }, IntPtr.Zero);
        return windows;
    }

    /// <summary>
    /// Windows access right for limited process queries.
    /// </summary>
    private const uint ProcessQueryLimitedInformation = 0x1000;

    /// <summary>
    /// Tells MonitorFromWindow to fall back to the nearest monitor instead of returning no monitor.
    /// </summary>
    private const uint MonitorDefaultToNearest = 2;

    /// <summary>
    /// Same field order as the Win32 RECT structure, so it can be marshalled directly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Rect
    {
        public int Left;

        public int Top;

        public int Right;

        public int Bottom;
    }

    /// <summary>
    /// Mirrors MONITORINFO: its size, the monitor rectangle, the work area and the flags.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo
    {
        public int Size;

        public Rect Monitor;

        public Rect Work;

        public uint Flags;
    }

    /// <summary>
    /// Returning false from this callback would stop EnumWindows.
    /// </summary>
    private delegate bool EnumWindowsProc(IntPtr window, IntPtr parameter);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inheritHandle, int processId);

    /// <summary>
    /// The Unicode entry point matches the StringBuilder buffer and the character-count size.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "QueryFullProcessImageNameW", SetLastError = true)]
    private static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder name, ref int size);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr parameter);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr window);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr window);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr window, out Rect rect);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetClassNameW")]
    private static extern int GetClassName(IntPtr window, StringBuilder className, int maxCount);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetWindowTextW")]
    private static extern int GetWindowText(IntPtr window, StringBuilder text, int maxCount);

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr window, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetMonitorInfoW")]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
}
