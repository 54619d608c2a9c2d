using System.Diagnostics.Eventing.Reader;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Serilog;
using VCRedistFix.Models;
using LoggedEvent = (string Provider, int Id, byte? Level, System.DateTime? Time, string Message, string[] Properties);

namespace VCRedistFix.Services;

/// <summary>
/// Gathers read-only evidence: crash and error events from the Windows event logs, registry
/// entries pointing at missing files, temp files, local network settings and known error codes.
/// Nothing is changed. No method throws: what cannot be read comes back as Unavailable or
/// PartiallyCompleted with the reason in ScanStatusMessage, and every issue is filed under
/// IssueCategory.Other, the category the dashboard shows for these scans.
/// </summary>
public class SystemInsightsService : ISystemInsightsService
{
    private const int EventLookbackDays = 7;

    /// <summary>
    /// Newest events read per log query; older ones beyond this are left out and the scan is
    /// reported as partial.
    /// </summary>
    private const int MaxEventsPerQuery = 1000;

    /// <summary>
    /// Files changed more recently than this may still be in use and are never recommended for
    /// deletion.
    /// </summary>
    private static readonly TimeSpan MinimumJunkFileAge = TimeSpan.FromHours(24);

    /// <summary>
    /// Per category; beyond it the category's details are marked unavailable and cleanup refuses
    /// it, as JunkFileCleanupService requires the full list.
    /// </summary>
    private const int MaxJunkDetailItemsPerCategory = 5000;

    private const int JunkProgressInterval = 500;

    private static readonly string[] TemporaryExtensions = { ".tmp", ".temp", ".chk", ".gid" };

    private static readonly string[] DumpExtensions = { ".dmp", ".mdmp", ".hdmp" };

    private static readonly string[] LogExtensions = { ".log", ".etl" };

    /// <summary>
    /// The error codes the error-code page names, with what each usually means and where to look.
    /// </summary>
    private static readonly (string Code, string Meaning, string Direction)[] KnownErrorCodes =
    {
        ("0xc000007b", "应用程序无法正常启动", "常见于 32/64 位 DLL 混用或运行库文件损坏，请到 DLL 修复页和运行库修复页检查。"),
        ("0xc0000142", "程序初始化失败", "常见于 DLL 初始化失败或运行库异常，请到运行库修复页检查 VC++ 运行库。"),
        ("0xc0000135", "缺少 .NET Framework", "程序依赖的 .NET Framework 未安装或不可用，请到 .NET 修复页检查。"),
        ("0xc0000005", "访问冲突导致崩溃", "可能由损坏的 DLL、DirectX 组件或程序自身缺陷引起，请根据故障模块进入 DLL 或 DirectX 修复页。"),
        ("0x80070002", "系统找不到指定文件", "程序或系统组件缺少文件，请确认相关程序完整安装，必要时执行系统文件修复。"),
        ("0x80004005", "未指定错误或权限异常", "通常与权限或系统组件异常有关，请以管理员身份重试，并检查系统项。")
    };

    private static readonly JunkFileCategory[] JunkCategories =
    {
        JunkFileCategory.RecommendedDeletion,
        JunkFileCategory.RecommendedRetention,
        JunkFileCategory.OptionalCleanup
    };

    private readonly IReadOnlyList<string> _junkCandidateDirectories;

    /// <summary>
    /// Null means the real candidate folders: the user's temp folder, the Windows temp folder and
    /// the user's crash dump folder.
    /// </summary>
    public SystemInsightsService(IReadOnlyList<string>? junkCandidateDirectories = null)
    {
        _junkCandidateDirectories = junkCandidateDirectories ?? GetDefaultJunkCandidateDirectories();
    }

    public async Task<FullScanInsights> CollectAsync()
    {
        var crashes = await GetApplicationCrashDetailsAsync();
        var systemErrors = await GetSystemErrorDetailsAsync();
        var registry = await GetRegistryIssueDetailsAsync();
        var junk = await GetJunkFileDetailsAsync();
        var network = await GetNetworkIssueDetailsAsync();
        var errorCodes = await GetErrorCodeDetailsAsync();
        return new FullScanInsights
        {
            ApplicationCrashCount = crashes.Count,
            ApplicationCrashIssues = crashes.Issues.ToList(),
            ApplicationCrashScanStatus = crashes.ScanStatus,
            ApplicationCrashScanStatusMessage = crashes.ScanStatusMessage,
            SystemErrorCount = systemErrors.Count,
            SystemErrorIssues = systemErrors.Issues.ToList(),
            SystemErrorScanStatus = systemErrors.ScanStatus,
            SystemErrorScanStatusMessage = systemErrors.ScanStatusMessage,
            RegistryIssueCount = registry.Count,
            RegistryIssues = registry.Issues.ToList(),
            RegistryScanStatus = registry.ScanStatus,
            RegistryScanStatusMessage = registry.ScanStatusMessage,
            JunkFileCount = junk.Count,
            JunkFileIssues = junk.Issues.ToList(),
            JunkFileSummary = junk.JunkFileSummary,
            JunkFileSnapshot = junk.JunkFileSnapshot,
            NetworkIssueCount = network.Count,
            NetworkIssues = network.Issues.ToList(),
            NetworkScanStatus = network.ScanStatus,
            NetworkScanStatusMessage = network.ScanStatusMessage,
            ErrorCodeCount = errorCodes.Count,
            ErrorCodeIssues = errorCodes.Issues.ToList(),
            ErrorCodeScanStatus = errorCodes.ScanStatus,
            ErrorCodeScanStatusMessage = errorCodes.ScanStatusMessage
        };
    }

    public Task<SystemInsightDetails> GetApplicationCrashDetailsAsync()
        => RunGuardedAsync("应用程序崩溃扫描", requiresWindows: true, ScanApplicationCrashes);

    public Task<SystemInsightDetails> GetSystemErrorDetailsAsync()
        => RunGuardedAsync("系统错误扫描", requiresWindows: true, ScanSystemErrors);

    public Task<SystemInsightDetails> GetRegistryIssueDetailsAsync()
        => RunGuardedAsync("注册表错误扫描", requiresWindows: true, ScanRegistry);

    public Task<SystemInsightDetails> GetJunkFileDetailsAsync(IProgress<SystemInsightDetails>? progress = null)
        => RunGuardedAsync("垃圾文件扫描", requiresWindows: false, () => ScanJunkFiles(progress));

    public Task<SystemInsightDetails> GetNetworkIssueDetailsAsync()
        => RunGuardedAsync("网络异常扫描", requiresWindows: false, ScanNetwork);

    public Task<SystemInsightDetails> GetErrorCodeDetailsAsync()
        => RunGuardedAsync("错误代码扫描", requiresWindows: true, ScanErrorCodes);

    /// <summary>
    /// Runs one scan off the caller's thread and turns any failure into an Unavailable result.
    /// </summary>
    private static Task<SystemInsightDetails> RunGuardedAsync(string scanName, bool requiresWindows, Func<SystemInsightDetails> scan)
    {
        if (requiresWindows && !OperatingSystem.IsWindows())
        {
            return Task.FromResult(Unavailable($"{scanName}需要读取 Windows 事件日志或注册表，当前系统不是 Windows，未执行。"));
        }

        return Task.Run(() =>
        {
            try
            {
                return scan();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[INSIGHTS] {Scan} failed", scanName);
                return Unavailable($"{scanName}无法完成：{ex.Message}");
            }
        });
    }

    private static SystemInsightDetails Unavailable(string reason)
        => new(0, Array.Empty<SystemIssue>(), true, scanStatus: SystemInsightScanStatus.Unavailable, scanStatusMessage: reason);

    /// <summary>
    /// Completed, or PartiallyCompleted with the reason when one is given.
    /// </summary>
    private static SystemInsightDetails Details(List<SystemIssue> issues, string? partialReason)
        => new(issues.Count, issues, true,
            scanStatus: partialReason is null ? SystemInsightScanStatus.Completed : SystemInsightScanStatus.PartiallyCompleted,
            scanStatusMessage: partialReason);

    #region Event logs

    [SupportedOSPlatform("windows")]
    private static SystemInsightDetails ScanApplicationCrashes()
    {
        // Application Error 1000 is a crash, Application Hang 1002 a hang, .NET Runtime 1026 an
        // unhandled managed exception.
        var query = "*[System[Provider[@Name='Application Error' or @Name='Application Hang' or @Name='.NET Runtime']"
            + " and (EventID=1000 or EventID=1002 or EventID=1026) and " + TimeFilter() + "]]";
        var events = ReadEvents("Application", query, out var truncated, out var error);
        if (error is not null && events.Count == 0)
        {
            return Unavailable("无法读取 Application 事件日志：" + error);
        }

        var issues = events
            .Select(entry => (Entry: entry, App: GetCrashApplication(entry), Module: GetCrashModule(entry)))
            .GroupBy(item => (item.Entry.Id == 1002, item.App.ToLowerInvariant(), item.Module.ToLowerInvariant()))
            .Select(group =>
            {
                var latest = group.First();
                var isHang = latest.Entry.Id == 1002;
                var exceptionCode = latest.Entry.Id == 1000 && latest.Entry.Properties.Length > 6
                    ? $"，异常代码 0x{latest.Entry.Properties[6].Replace("0x", string.Empty, StringComparison.OrdinalIgnoreCase)}"
                    : string.Empty;
                var module = string.IsNullOrWhiteSpace(latest.Module) ? string.Empty : $"，故障模块 {latest.Module}";
                return new SystemIssue
                {
                    Title = isHang ? $"{latest.App} 停止响应" : $"{latest.App} 崩溃",
                    Description = $"最近 {EventLookbackDays} 天记录 {group.Count()} 次，最近一次 {FormatTime(latest.Entry.Time)}{module}{exceptionCode}。来源：{latest.Entry.Provider} 事件 {latest.Entry.Id}。",
                    Severity = IssueSeverity.Error,
                    Category = IssueCategory.Other,
                    AffectedComponent = string.IsNullOrWhiteSpace(latest.Module) ? latest.App : latest.Module,
                    SuggestedFix = GetModuleDirection(latest.Module)
                };
            })
            .ToList();

        return EventDetails(issues, "Application", truncated, error);
    }

    [SupportedOSPlatform("windows")]
    private static SystemInsightDetails ScanSystemErrors()
    {
        var query = "*[System[(Level=1 or Level=2) and " + TimeFilter() + "]]";
        var events = ReadEvents("System", query, out var truncated, out var error);
        if (error is not null && events.Count == 0)
        {
            return Unavailable("无法读取 System 事件日志：" + error);
        }

        var issues = events
            .GroupBy(entry => (entry.Provider, entry.Id))
            .Select(group =>
            {
                var latest = group.First();
                return new SystemIssue
                {
                    Title = $"{latest.Provider} 事件 {latest.Id}",
                    Description = $"最近 {EventLookbackDays} 天记录 {group.Count()} 次，最近一次 {FormatTime(latest.Time)}。{Excerpt(latest.Message)}",
                    Severity = group.Any(entry => entry.Level == 1) ? IssueSeverity.Critical : IssueSeverity.Error,
                    Category = IssueCategory.Other,
                    AffectedComponent = latest.Provider,
                    SuggestedFix = "系统事件当前没有自动修复；若证据明确指向 DLL、运行库或 DirectX，请进入对应专项页。"
                };
            })
            .ToList();

        return EventDetails(issues, "System", truncated, error);
    }

    [SupportedOSPlatform("windows")]
    private static SystemInsightDetails ScanErrorCodes()
    {
        // Application Popup events (for example "0xc000007b" start failures) are informational, so
        // they are read from the System log alongside its errors.
        var applicationEvents = ReadEvents(
            "Application",
            "*[System[(Level=1 or Level=2) and " + TimeFilter() + "]]",
            out var applicationTruncated,
            out var applicationError);
        var systemEvents = ReadEvents(
            "System",
            "*[System[(Level=1 or Level=2 or Provider[@Name='Application Popup']) and " + TimeFilter() + "]]",
            out var systemTruncated,
            out var systemError);
        if (applicationError is not null && systemError is not null && applicationEvents.Count == 0 && systemEvents.Count == 0)
        {
            return Unavailable($"无法读取 Application/System 事件日志：{applicationError}");
        }

        var issues = new List<SystemIssue>();
        var allEvents = applicationEvents.Select(entry => (Log: "Application", Entry: entry))
            .Concat(systemEvents.Select(entry => (Log: "System", Entry: entry)))
            .ToList();
        foreach (var (code, meaning, direction) in KnownErrorCodes)
        {
            // The code may be written with or without 0x, e.g. "c0000005" in crash events.
            var pattern = new Regex($"(?<![0-9a-f])(0x)?{code[2..]}(?![0-9a-f])", RegexOptions.IgnoreCase);
            var matches = allEvents
                .Where(item => pattern.IsMatch(item.Entry.Message) || item.Entry.Properties.Any(pattern.IsMatch));
            foreach (var group in matches.GroupBy(item => (item.Log, item.Entry.Provider)))
            {
                var latest = group.OrderByDescending(item => item.Entry.Time).First();
                issues.Add(new SystemIssue
                {
                    Title = $"错误代码 {code}：{meaning}",
                    Description = $"{group.Key.Log} 日志中 {group.Key.Provider} 最近 {EventLookbackDays} 天记录 {group.Count()} 次，最近一次 {FormatTime(latest.Entry.Time)}。{Excerpt(latest.Entry.Message)}",
                    Severity = IssueSeverity.Error,
                    Category = IssueCategory.Other,
                    AffectedComponent = code,
                    SuggestedFix = direction
                });
            }
        }

        var errors = new[] { applicationError, systemError }.Where(error => error is not null).ToList();
        if (applicationTruncated || systemTruncated)
        {
            errors.Add($"仅检查了每个日志最近 {MaxEventsPerQuery} 条事件");
        }

        return Details(issues, errors.Count == 0 ? null : string.Join("；", errors) + "。");
    }

    private static SystemInsightDetails EventDetails(List<SystemIssue> issues, string logName, bool truncated, string? error)
        => Details(issues, error is not null
            ? $"{logName} 事件日志读取中断：{error}"
            : truncated ? $"仅检查了 {logName} 日志最近 {MaxEventsPerQuery} 条事件。" : null);

    /// <summary>
    /// Newest first. Failures are returned in error rather than thrown, together with whatever
    /// was read before them. Only this method touches the event log types, which exist only in
    /// the Windows desktop framework.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static List<LoggedEvent> ReadEvents(string logName, string query, out bool truncated, out string? error)
    {
        var events = new List<LoggedEvent>();
        truncated = false;
        error = null;
        try
        {
            using var reader = new EventLogReader(new EventLogQuery(logName, PathType.LogName, query) { ReverseDirection = true });
            for (var record = reader.ReadEvent(); record is not null; record = reader.ReadEvent())
            {
                using (record)
                {
                    if (events.Count >= MaxEventsPerQuery)
                    {
                        truncated = true;
                        break;
                    }

                    var properties = record.Properties.Select(property => property.Value?.ToString() ?? string.Empty).ToArray();
                    string? message;
                    try
                    {
                        message = record.FormatDescription();
                    }
                    catch (EventLogException)
                    {
                        message = null;
                    }

                    events.Add((record.ProviderName ?? "未知来源", record.Id, record.Level, record.TimeCreated,
                        message ?? string.Join(" ", properties), properties));
                }
            }
        }
        catch (Exception ex) when (ex is EventLogException or UnauthorizedAccessException or InvalidOperationException)
        {
            error = ex.Message;
        }

        return events;
    }

    private static string TimeFilter()
        => $"TimeCreated[timediff(@SystemTime) <= {(long)TimeSpan.FromDays(EventLookbackDays).TotalMilliseconds}]";

    private static string GetCrashApplication(LoggedEvent entry)
    {
        if (entry.Id == 1026)
        {
            // .NET Runtime events carry one text block starting with "Application: name.exe".
            var match = Regex.Match(entry.Message, @"Application:\s*(\S+)");
            return match.Success ? match.Groups[1].Value : ".NET 应用程序";
        }

        return entry.Properties.Length > 0 && !string.IsNullOrWhiteSpace(entry.Properties[0])
            ? entry.Properties[0]
            : "未知程序";
    }

    private static string GetCrashModule(LoggedEvent entry)
        => entry.Id == 1000 && entry.Properties.Length > 3 ? entry.Properties[3] : string.Empty;

    private static string GetModuleDirection(string module)
    {
        var name = module.ToLowerInvariant();
        if (name.StartsWith("msvcp") || name.StartsWith("msvcr") || name.StartsWith("vcruntime") || name.StartsWith("ucrtbase"))
        {
            return "故障模块属于 Visual C++ 运行库，请进入运行库修复页检查。";
        }

        if (name.StartsWith("d3d") || name.StartsWith("dxgi") || name.StartsWith("xinput") || name.StartsWith("xaudio"))
        {
            return "故障模块属于 DirectX，请进入 DirectX 修复页检查。";
        }

        if (name.StartsWith("clr") || name.StartsWith("coreclr") || name.StartsWith("mscor"))
        {
            return "故障模块属于 .NET 运行时，请进入 .NET 修复页检查。";
        }

        return "无法明确归因到 DLL、运行库或 DirectX，当前没有自动修复；请更新或重新安装该程序。";
    }

    private static string FormatTime(DateTime? time)
        => time.HasValue ? time.Value.ToString("yyyy-MM-dd HH:mm") : "时间未知";

    private static string Excerpt(string message)
    {
        var text = Regex.Replace(message ?? string.Empty, @"\s+", " ").Trim();
        return text.Length <= 200 ? text : text[..200] + "…";
    }

    #endregion

    #region Registry

    [SupportedOSPlatform("windows")]
    private static SystemInsightDetails ScanRegistry()
    {
        var issues = new List<SystemIssue>();
        var unreadable = new List<string>();
        var views = Environment.Is64BitOperatingSystem
            ? new[] { RegistryView.Registry64, RegistryView.Registry32 }
            : new[] { RegistryView.Default };
        foreach (var view in views)
        {
            using var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            ScanUninstallEntries(localMachine, $@"HKLM({view})", issues, unreadable);
            ScanAppPaths(localMachine, $@"HKLM({view})", issues, unreadable);
        }

        using (var currentUser = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default))
        {
            ScanUninstallEntries(currentUser, "HKCU", issues, unreadable);
            ScanAppPaths(currentUser, "HKCU", issues, unreadable);
        }

        return Details(issues, unreadable.Count == 0 ? null : $"{unreadable.Count} 个注册表项无法读取，例如 {unreadable[0]}。");
    }

    [SupportedOSPlatform("windows")]
    private static void ScanUninstallEntries(RegistryKey root, string rootName, List<SystemIssue> issues, List<string> unreadable)
    {
        const string uninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        ForEachSubKey(root, rootName, uninstallPath, unreadable, (entry, entryPath) =>
        {
            if (entry.GetValue("DisplayName") is not string displayName || string.IsNullOrWhiteSpace(displayName))
            {
                return;
            }

            // The install folder is the stronger evidence; the uninstaller is checked only when no
            // folder is recorded.
            var installLocation = CleanRegistryPath(entry.GetValue("InstallLocation") as string);
            if (installLocation is not null && Path.IsPathFullyQualified(installLocation))
            {
                if (!Directory.Exists(installLocation) && !File.Exists(installLocation))
                {
                    issues.Add(RegistryIssue(
                        $"卸载项指向的目录不存在：{displayName}",
                        $"{entryPath} 的 InstallLocation 指向 {installLocation}，该位置已不存在。",
                        displayName));
                }

                return;
            }

            var uninstaller = GetCommandExecutable(entry.GetValue("UninstallString") as string);
            if (uninstaller is not null && !File.Exists(uninstaller))
            {
                issues.Add(RegistryIssue(
                    $"卸载项指向的卸载程序不存在：{displayName}",
                    $"{entryPath} 的 UninstallString 指向 {uninstaller}，该文件已不存在。",
                    displayName));
            }
        });
    }

    [SupportedOSPlatform("windows")]
    private static void ScanAppPaths(RegistryKey root, string rootName, List<SystemIssue> issues, List<string> unreadable)
    {
        const string appPathsPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths";
        ForEachSubKey(root, rootName, appPathsPath, unreadable, (entry, entryPath) =>
        {
            var target = CleanRegistryPath(entry.GetValue(null) as string);
            if (target is not null && Path.IsPathFullyQualified(target) && !File.Exists(target))
            {
                var exeName = entryPath[(entryPath.LastIndexOf('\\') + 1)..];
                issues.Add(RegistryIssue(
                    $"App Paths 指向的程序不存在：{exeName}",
                    $"{entryPath} 的默认值指向 {target}，该文件已不存在。",
                    exeName));
            }
        });
    }

    [SupportedOSPlatform("windows")]
    private static void ForEachSubKey(
        RegistryKey root,
        string rootName,
        string path,
        List<string> unreadable,
        Action<RegistryKey, string> inspect)
    {
        RegistryKey? parent;
        string[] names;
        try
        {
            parent = root.OpenSubKey(path);
            if (parent is null)
            {
                return;
            }

            names = parent.GetSubKeyNames();
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            unreadable.Add($@"{rootName}\{path}");
            return;
        }

        using (parent)
        {
            foreach (var name in names)
            {
                var entryPath = $@"{rootName}\{path}\{name}";
                try
                {
                    using var entry = parent.OpenSubKey(name);
                    if (entry is not null)
                    {
                        inspect(entry, entryPath);
                    }
                }
                catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
                {
                    unreadable.Add(entryPath);
                }
            }
        }
    }

    private static SystemIssue RegistryIssue(string title, string description, string component)
        => new()
        {
            Title = title,
            Description = description,
            Severity = IssueSeverity.Warning,
            Category = IssueCategory.Other,
            AffectedComponent = component,
            SuggestedFix = "仅记录证据，未修改注册表。确认该程序已卸载或已移动后，请谨慎人工清理此注册表项。"
        };

    /// <summary>
    /// Expands environment variables and strips quotes and a trailing icon index ("x.exe,0").
    /// Null when nothing usable remains.
    /// </summary>
    private static string? CleanRegistryPath(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var path = Environment.ExpandEnvironmentVariables(value).Trim().Trim('"').Trim();
        return path.Length == 0 || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0 ? null : path;
    }

    /// <summary>
    /// The program an uninstall command runs, when it is a fully qualified file other than the
    /// Windows installers (msiexec, rundll32), which always exist.
    /// </summary>
    private static string? GetCommandExecutable(string? command)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            return null;
        }

        var text = Environment.ExpandEnvironmentVariables(command).Trim();
        string path;
        if (text.StartsWith('"'))
        {
            var end = text.IndexOf('"', 1);
            if (end <= 1)
            {
                return null;
            }

            path = text[1..end];
        }
        else
        {
            var exeEnd = text.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (exeEnd < 0)
            {
                return null;
            }

            path = text[..(exeEnd + 4)];
        }

        var fileName = Path.GetFileName(path);
        if (!Path.IsPathFullyQualified(path) || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0
            || fileName.Equals("msiexec.exe", StringComparison.OrdinalIgnoreCase)
            || fileName.Equals("rundll32.exe", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return path;
    }

    #endregion

    #region Junk files

    private static IReadOnlyList<string> GetDefaultJunkCandidateDirectories()
    {
        var directories = new List<string> { Path.GetTempPath() };
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        if (!string.IsNullOrWhiteSpace(windows))
        {
            directories.Add(Path.Combine(windows, "Temp"));
        }

        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (!string.IsNullOrWhiteSpace(localAppData))
        {
            directories.Add(Path.Combine(localAppData, "CrashDumps"));
        }

        return directories;
    }

    private SystemInsightDetails ScanJunkFiles(IProgress<SystemInsightDetails>? progress)
    {
        var nowUtc = DateTime.UtcNow;
        var items = JunkCategories.ToDictionary(category => category, _ => new List<JunkFileItem>());
        var seenFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var scannedDirectories = new List<string>();
        var failures = new List<string>();
        var sinceLastReport = 0;

        foreach (var candidate in _junkCandidateDirectories.Where(path => !string.IsNullOrWhiteSpace(path)))
        {
            DirectoryInfo root;
            try
            {
                root = new DirectoryInfo(Path.GetFullPath(candidate));
                if (!root.Exists)
                {
                    continue;
                }

                // The cleanup refuses files below a reparse point, so such a root is not scanned.
                if ((root.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    failures.Add($"{root.FullName}（重解析点，未扫描）");
                    continue;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
                or NotSupportedException or System.Security.SecurityException)
            {
                failures.Add($"{candidate}（{ex.Message}）");
                continue;
            }

            if (scannedDirectories.Contains(root.FullName, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            scannedDirectories.Add(root.FullName);
            var isCrashDumpRoot = root.Name.Equals("CrashDumps", StringComparison.OrdinalIgnoreCase);
            var pending = new Stack<DirectoryInfo>();
            pending.Push(root);
            while (pending.Count > 0)
            {
                var directory = pending.Pop();
                List<FileSystemInfo> entries;
                try
                {
                    // Reparse points (links, junctions) are skipped: the cleanup never follows them.
                    entries = directory.EnumerateFileSystemInfos("*", new EnumerationOptions
                    {
                        AttributesToSkip = FileAttributes.ReparsePoint,
                        IgnoreInaccessible = false,
                        RecurseSubdirectories = false
                    }).ToList();
                }
                catch (DirectoryNotFoundException)
                {
                    // Removed since it was listed: nothing left to count.
                    continue;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
                {
                    failures.Add($"{directory.FullName}（{ex.Message}）");
                    continue;
                }

                foreach (var entry in entries)
                {
                    if (entry is DirectoryInfo subdirectory)
                    {
                        pending.Push(subdirectory);
                        continue;
                    }

                    if (entry is not FileInfo file || !seenFiles.Add(file.FullName))
                    {
                        continue;
                    }

                    var item = ClassifyJunkFile(file, nowUtc, isCrashDumpRoot);
                    if (item is null)
                    {
                        continue;
                    }

                    items[item.Category].Add(item);
                    if (++sinceLastReport >= JunkProgressInterval)
                    {
                        sinceLastReport = 0;
                        progress?.Report(BuildJunkDetails(items, scannedDirectories, "扫描仍在进行，当前仅为已扫描部分", isFinal: false));
                    }
                }
            }

            progress?.Report(BuildJunkDetails(items, scannedDirectories, "扫描仍在进行，当前仅为已扫描部分", isFinal: false));
        }

        var partialReason = failures.Count == 0
            ? null
            : $"{failures.Count} 个目录无法读取，例如 {failures[0]}";
        Log.Information("[JUNK] {Count} files in {Directories} folders, {Failures} unreadable",
            items.Values.Sum(list => list.Count), scannedDirectories.Count, failures.Count);
        return BuildJunkDetails(items, scannedDirectories, partialReason, isFinal: true);
    }

    /// <summary>
    /// Null when the file vanished before it could be checked. Files that are in use, unreadable,
    /// system files or changed within MinimumJunkFileAge are kept; temporary files are recommended
    /// for deletion; dumps, logs and anything else are optional.
    /// </summary>
    private static JunkFileItem? ClassifyJunkFile(FileInfo file, DateTime nowUtc, bool isCrashDumpRoot)
    {
        JunkFileAccessStatus access;
        try
        {
            // An exclusive open fails while another program holds the file. Outside Windows a
            // zero-length entry may be a FIFO, whose open blocks until a writer appears, so it is
            // not opened; it has nothing to read anyway.
            if (OperatingSystem.IsWindows() || file.Length > 0)
            {
                using var stream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.None);
            }

            access = JunkFileAccessStatus.Readable;
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
        catch (UnauthorizedAccessException)
        {
            access = JunkFileAccessStatus.Inaccessible;
        }
        catch (IOException)
        {
            access = JunkFileAccessStatus.Occupied;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or NotSupportedException or ArgumentException)
        {
            access = JunkFileAccessStatus.Inaccessible;
        }

        var extension = file.Extension.ToLowerInvariant();
        var lastWriteUtc = file.LastWriteTimeUtc;
        JunkFileCategory category;
        string reason;
        if (access == JunkFileAccessStatus.Occupied)
        {
            (category, reason) = (JunkFileCategory.RecommendedRetention, "文件可能正被程序占用");
        }
        else if (access == JunkFileAccessStatus.Inaccessible)
        {
            (category, reason) = (JunkFileCategory.RecommendedRetention, "当前权限无法访问该文件");
        }
        else if ((file.Attributes & FileAttributes.System) != 0)
        {
            (category, reason) = (JunkFileCategory.RecommendedRetention, "系统文件");
        }
        else if (nowUtc - lastWriteUtc < MinimumJunkFileAge)
        {
            (category, reason) = (JunkFileCategory.RecommendedRetention, $"最近 {MinimumJunkFileAge.TotalHours:0} 小时内修改，可能仍在使用");
        }
        else if (isCrashDumpRoot || DumpExtensions.Contains(extension))
        {
            (category, reason) = (JunkFileCategory.OptionalCleanup, "崩溃转储文件，可用于排查崩溃，确认不再需要后可清理");
        }
        else if (LogExtensions.Contains(extension))
        {
            (category, reason) = (JunkFileCategory.OptionalCleanup, "日志文件，排查问题时可能需要");
        }
        else if (TemporaryExtensions.Contains(extension) || file.Name.StartsWith('~'))
        {
            (category, reason) = (JunkFileCategory.RecommendedDeletion, $"临时文件，超过 {MinimumJunkFileAge.TotalHours:0} 小时未修改");
        }
        else
        {
            (category, reason) = (JunkFileCategory.OptionalCleanup, "临时目录中的其他文件，确认不再需要后可清理");
        }

        // Time and length are recorded as the cleanup compares them before deleting.
        return new JunkFileItem(category, file.FullName, lastWriteUtc, file.Extension, access, reason, file.Length);
    }

    /// <summary>
    /// Counts, items, summary rows and snapshot all come from the same lists, so they add up.
    /// </summary>
    private static SystemInsightDetails BuildJunkDetails(
        Dictionary<JunkFileCategory, List<JunkFileItem>> items,
        List<string> scannedDirectories,
        string? partialReason,
        bool isFinal)
    {
        JunkFileCategoryResult CategoryResult(JunkFileCategory category)
        {
            var list = items[category];
            return new JunkFileCategoryResult(
                category,
                list.Count,
                list.Take(MaxJunkDetailItemsPerCategory).ToArray(),
                list.Count <= MaxJunkDetailItemsPerCategory,
                null);
        }

        var isPartial = partialReason is not null;
        var results = JunkCategories.ToDictionary(category => category, CategoryResult);
        var summary = new JunkFileScanSummary(
            items.Values.Sum(list => list.Count),
            countsAvailable: true,
            countsUnavailableReason: null,
            results[JunkFileCategory.RecommendedDeletion],
            results[JunkFileCategory.RecommendedRetention],
            results[JunkFileCategory.OptionalCleanup],
            isPartial,
            partialReason);
        var snapshot = new JunkFileScanSnapshot(summary, scannedDirectories.ToArray(), !isPartial, partialReason);

        // One row per category, kept at count 0, so the classified-but-empty state has rows.
        var rows = JunkCategories.Select(category =>
        {
            var list = items[category];
            return new SystemIssue
            {
                Title = $"{results[category].CategoryDisplayName}：{list.Count} 个文件",
                Description = $"共 {FormatSize(list.Sum(item => item.LengthBytes ?? 0))}。" + category switch
                {
                    JunkFileCategory.RecommendedDeletion => $"超过 {MinimumJunkFileAge.TotalHours:0} 小时未修改且未被占用的临时文件。",
                    JunkFileCategory.RecommendedRetention => "正在使用、无法访问或最近修改的文件，不会被清理。",
                    _ => "转储、日志和其他临时目录文件，确认不再需要后可清理。"
                },
                Severity = category == JunkFileCategory.RecommendedDeletion && list.Count > 0 ? IssueSeverity.Warning : IssueSeverity.Info,
                Category = IssueCategory.Other,
                AffectedComponent = "垃圾文件",
                SuggestedFix = category == JunkFileCategory.RecommendedDeletion
                    ? "在全面扫描后的一键修复中送入回收站。"
                    : null,
                IsSummary = true,
                JunkFileCategory = category
            };
        }).ToList();

        return new SystemInsightDetails(
            summary.TotalCount,
            rows,
            true,
            summary,
            snapshot,
            isFinal && isPartial ? SystemInsightScanStatus.PartiallyCompleted : SystemInsightScanStatus.Completed,
            isFinal ? partialReason : null);
    }

    private static string FormatSize(long bytes) => bytes switch
    {
        >= 1024L * 1024 * 1024 => $"{bytes / (1024d * 1024 * 1024):0.##} GB",
        >= 1024L * 1024 => $"{bytes / (1024d * 1024):0.##} MB",
        >= 1024 => $"{bytes / 1024d:0.##} KB",
        _ => $"{bytes} B"
    };

    #endregion

    #region Network

    /// <summary>
    /// Local settings only: nothing is sent to any host.
    /// </summary>
    private static SystemInsightDetails ScanNetwork()
    {
        var issues = new List<SystemIssue>();
        var adapters = NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter => adapter.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
            .ToList();
        var upAdapters = adapters.Where(adapter => adapter.OperationalStatus == OperationalStatus.Up).ToList();
        if (upAdapters.Count == 0)
        {
            issues.Add(NetworkIssue(
                "没有已连接的网络适配器",
                adapters.Count == 0
                    ? "未找到任何网络适配器。"
                    : $"找到 {adapters.Count} 个网络适配器，但都未处于连接状态：{string.Join("、", adapters.Select(adapter => adapter.Name))}。",
                IssueSeverity.Error,
                "请检查网线或 Wi-Fi 连接，以及网络适配器是否被禁用。"));
        }
        else
        {
            var properties = upAdapters.Select(adapter => adapter.GetIPProperties()).ToList();
            if (!properties.Any(property => property.GatewayAddresses.Any(gateway => !gateway.Address.Equals(IPAddress.Any) && !gateway.Address.Equals(IPAddress.IPv6Any))))
            {
                issues.Add(NetworkIssue(
                    "未配置默认网关",
                    $"已连接的适配器（{string.Join("、", upAdapters.Select(adapter => adapter.Name))}）都没有默认网关，无法访问本地网络以外的地址。",
                    IssueSeverity.Error,
                    "请检查路由器连接或适配器的 IP 设置（自动获取或手动填写网关）。"));
            }

            if (!properties.Any(property => property.DnsAddresses.Count > 0))
            {
                issues.Add(NetworkIssue(
                    "未配置 DNS 服务器",
                    "已连接的适配器都没有 DNS 服务器，域名将无法解析。",
                    IssueSeverity.Error,
                    "请在适配器设置中自动获取 DNS，或填写可用的 DNS 服务器。"));
            }
        }

        if (!OperatingSystem.IsWindows())
        {
            return Details(issues, "代理设置保存在 Windows 注册表中，当前系统不是 Windows，未检查代理。");
        }

        string? proxyError = null;
        try
        {
            CheckProxy(issues);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException or NetworkInformationException)
        {
            proxyError = ex.Message;
        }

        return Details(issues, proxyError is null ? null : "无法读取代理设置：" + proxyError);
    }

    /// <summary>
    /// The user's proxy must name a server, and a proxy on this machine must have a program
    /// listening on its port.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static void CheckProxy(List<SystemIssue> issues)
    {
        using var settings = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings");
        if (settings?.GetValue("ProxyEnable") is not int enabled || enabled == 0)
        {
            return;
        }

        var server = (settings.GetValue("ProxyServer") as string)?.Trim();
        if (string.IsNullOrWhiteSpace(server))
        {
            issues.Add(NetworkIssue(
                "已启用代理但未填写代理服务器",
                "Internet 设置中代理已启用，但代理服务器地址为空，浏览器和部分程序将无法联网。",
                IssueSeverity.Error,
                "请在“设置 > 网络和 Internet > 代理”中关闭手动代理或填写正确的代理服务器。"));
            return;
        }

        var listeners = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();
        // ProxyServer is "host:port" or a list such as "http=host:port;https=host:port".
        foreach (var entry in server.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var address = entry.Contains('=') ? entry[(entry.IndexOf('=') + 1)..] : entry;
            if (!Uri.TryCreate("http://" + address, UriKind.Absolute, out var uri) || !uri.IsLoopback)
            {
                continue;
            }

            if (!listeners.Any(listener => listener.Port == uri.Port && (IPAddress.IsLoopback(listener.Address) || listener.Address.Equals(IPAddress.Any) || listener.Address.Equals(IPAddress.IPv6Any))))
            {
                issues.Add(NetworkIssue(
                    "代理指向本机端口但没有程序监听",
                    $"代理服务器设置为 {address}，但本机 {uri.Port} 端口没有程序在监听，通过代理的连接都会失败。",
                    IssueSeverity.Error,
                    "请启动对应的代理程序，或在“设置 > 网络和 Internet > 代理”中关闭手动代理。"));
                return;
            }
        }
    }

    private static SystemIssue NetworkIssue(string title, string description, IssueSeverity severity, string fix)
        => new()
        {
            Title = title,
            Description = description,
            Severity = severity,
            Category = IssueCategory.Other,
            AffectedComponent = "网络",
            SuggestedFix = fix
        };

    #endregion
}
