/*
 * Tracks the game executables the user picks, the candidates found among running processes, and
 * the results of a read-only dependency scan run through IGameDependencyScanService. Every
 * selection change goes through ApplySelectedExecutablePaths, which cancels any running scan,
 * clears old results, normalizes, deduplicates and validates paths, and syncs candidate
 * checkboxes. Discovery and scanning are asynchronous and each owns a CancellationTokenSource
 * field, while a selection version counter lets a scan detect that the selection moved on and drop
 * its late result. The shared _suppressCandidateSelection flag marks candidate changes made by
 * code so they are not treated as user picks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VCRedistFix.Models;
using VCRedistFix.Services;

namespace VCRedistFix.ViewModels;

/// <summary>
/// Manages user-selected executable programs and read-only dependency scanning results.
/// </summary>
public partial class GameScanViewModel : ObservableObject
{
    private readonly IGameDependencyScanService _scanService;
    /// <summary>
    /// Source for the scan in flight; a new selection cancels and nulls it, and the scan clears it
    /// in finally only if the selection version still matches.
    /// </summary>
    private CancellationTokenSource? _scanCancellation;
    /// <summary>
    /// Source for the running discovery; the run compares this field with its own source by
    /// reference to tell whether it has been superseded.
    /// </summary>
    private CancellationTokenSource? _discoveryCancellation;
    /// <summary>
    /// Incremented on every applied selection; StartScanAsync captures it before awaiting and
    /// discards results, errors and cleanup once it differs.
    /// </summary>
    private long _selectionVersion;
    /// <summary>
    /// True only while code sets SelectedCandidate or candidate IsSelected flags;
    /// OnSelectedCandidateChanged ignores changes made under it.
    /// </summary>
    private bool _suppressCandidateSelection;

    /// <summary>
    /// Holds the first valid selected path, or empty when nothing valid is selected.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanStartScan))]
    private string _selectedExecutablePath = string.Empty;

    [ObservableProperty]
    private GameExecutableCandidate? _selectedCandidate;

    [ObservableProperty]
    private string _selectedExecutableDisplayName = "未选择";

    [ObservableProperty]
    private int _selectedExecutableCount;

    [ObservableProperty]
    private string _gameDirectoryPath = string.Empty;

    [ObservableProperty]
    private string _gameDirectoryDisplayName = "未选择";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanStartScan))]
    private string _status = "未选择";

    [ObservableProperty]
    private string _statusMessage = "请选择游戏主程序（.exe），程序只检查该程序及其实际依赖，不会使用系统通用检测结果。";

    [ObservableProperty]
    private string _discoveryStatusMessage = "仅识别来自真实游戏平台目录的运行游戏，不把普通窗口程序当作游戏。";

    /// <summary>
    /// Changing either busy flag re-raises every Can* property because they all depend on both
    /// flags.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanStartScan))]
    [NotifyPropertyChangedFor(nameof(CanDiscoverRunningGames))]
    [NotifyPropertyChangedFor(nameof(CanSelectExecutable))]
    [NotifyPropertyChangedFor(nameof(CanSelectCandidate))]
    private bool _isScanning;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanStartScan))]
    [NotifyPropertyChangedFor(nameof(CanDiscoverRunningGames))]
    [NotifyPropertyChangedFor(nameof(CanSelectExecutable))]
    [NotifyPropertyChangedFor(nameof(CanSelectCandidate))]
    private bool _isDiscovering;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EmptyStateMessage))]
    private bool _hasScanResult;

    [ObservableProperty]
    private bool _isComplete;

    [ObservableProperty]
    private string _incompleteReason = string.Empty;

    [ObservableProperty]
    private int _scannedModuleCount;

    [ObservableProperty]
    private IReadOnlyList<string> _scannedModulePaths = Array.Empty<string>();

    /// <summary>
    /// HasIssues and HasNoIssues are both false until a result is applied, so HasNoIssues is not
    /// simply the negation of HasIssues.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EmptyStateMessage))]
    private bool _hasIssues;

    [ObservableProperty]
    private bool _hasNoIssues;

    /// <summary>
    /// Gets the reportable dependency issues from the most recent successful read-only scan.
    /// </summary>
    public ObservableCollection<GameDependencyIssue> Issues { get; } = new();

    /// <summary>
    /// Gets the sanitized candidates discovered from actually running game-platform processes.
    /// </summary>
    public ObservableCollection<GameExecutableCandidate> Candidates { get; } = new();

    /// <summary>
    /// Gets the validated selected game entry programs.
    /// </summary>
    public ObservableCollection<GameExecutableSelection> SelectedExecutables { get; } = new();

    /// <summary>
    /// Gets the frozen paths supplied to the most recently started scan.
    /// </summary>
    public IReadOnlyList<string> SelectedExecutablePaths { get; private set; } = Array.Empty<string>();


    /// <summary>
    /// Initializes a new instance.
    /// </summary>
    public GameScanViewModel(IGameDependencyScanService scanService)
    {
        _scanService = scanService;
    }

    /// <summary>
    /// Gets whether an explicitly selected, valid EXE can be scanned.
    /// </summary>
    public bool CanStartScan => !IsScanning && !IsDiscovering && SelectedExecutablePaths.Count > 0;

    /// <summary>
    /// Gets whether running-game discovery may start.
    /// </summary>
    public bool CanDiscoverRunningGames => !IsScanning && !IsDiscovering;

    /// <summary>
    /// Gets whether manual executable selection is currently allowed.
    /// </summary>
    public bool CanSelectExecutable => !IsScanning && !IsDiscovering;

    /// <summary>
    /// Gets whether manual candidate selection is allowed.
    /// </summary>
    public bool CanSelectCandidate => CanSelectExecutable;

    /// <summary>
    /// Gets whether selection state is being synchronized without creating a user selection event loop.
    /// </summary>
    public bool IsSynchronizingCandidateSelection => _suppressCandidateSelection;

    /// <summary>
    /// Gets whether candidates are currently displayed.
    /// </summary>
    public bool HasCandidates => Candidates.Count > 0;

    /// <summary>
    /// Gets an explanation for the current result area without resembling VC++ scan output.
    /// </summary>
    public string EmptyStateMessage
        => !HasScanResult || HasIssues
            ? "请选择一个真实存在、可读且有效的游戏 PE（.exe）文件。"
            : "已检查具体游戏程序及依赖，未发现缺失 DLL。";

    /// <summary>
    /// Enters a newly selected EXE state without starting work.
    /// </summary>
    public void SetSelectedExecutablePath(string path)
    {
        // A null or whitespace path yields an empty list, which clears the selection.
        SetSelectedExecutablePaths(string.IsNullOrWhiteSpace(path)
            ? Array.Empty<string>()
            : new[] { path });
    }

    /// <summary>
    /// Replaces the selected entry programs without starting work.
    /// </summary>
    public void SetSelectedExecutablePaths(IEnumerable<string> paths)
    {
        // Manual selection cancels discovery and drops the field, so the discovery run sees it was
        // superseded after its await, discards its candidates and skips its own finally cleanup.
        _discoveryCancellation?.Cancel();
        _discoveryCancellation = null;
        IsDiscovering = false;
        ApplySelectedExecutablePaths(paths, keepCandidate: false);
    }

    /// <summary>
    /// Appends more entry programs without removing existing ones.
    /// </summary>
    public void AppendSelectedExecutablePaths(IEnumerable<string> paths)
    {
        // Existing paths come first; duplicates are removed later case-insensitively, so appending
        // c:\g\A.EXE to C:\G\a.exe keeps a single entry.
        SetSelectedExecutablePaths(SelectedExecutablePaths.Concat(paths ?? Array.Empty<string>()));
    }

    /// <summary>
    /// Replaces the selected entry programs from a candidate checkbox group.
    /// </summary>
    public void SetCandidateSelection(IEnumerable<GameExecutableCandidate> candidates)
    {
        // Ignored while a scan or discovery is running.
        if (!CanSelectCandidate)
        {
            return;
        }

        var selected = candidates.ToArray();
        var paths = selected.Select(candidate => candidate.ExecutablePath).ToArray();
        // keepCandidate stays true so the candidate list selection survives; the first checked
        // candidate then becomes SelectedCandidate under suppression, or null for an empty group.
        ApplySelectedExecutablePaths(paths, keepCandidate: true);
        SetSelectedCandidate(selected.FirstOrDefault());
    }

    private void ApplySelectedExecutablePath(string path, bool keepCandidate)
    {
        ApplySelectedExecutablePaths(
            string.IsNullOrWhiteSpace(path) ? Array.Empty<string>() : new[] { path },
            keepCandidate);
    }

    /// <summary>
    /// Central selection step shared by manual, appended, candidate and discovery-driven selection.
    /// </summary>
    private void ApplySelectedExecutablePaths(IEnumerable<string> paths, bool keepCandidate)
    {
        // The version is bumped before anything else so an in-flight scan treats its result as
        // stale.
        _selectionVersion++;
        _scanCancellation?.Cancel();
        _scanCancellation = null;
        // Reset here because the superseded scan's finally leaves IsScanning alone once the
        // version has changed.
        IsScanning = false;
        ClearResultState();

        // Paths that fail to normalize become empty and are dropped here without producing a
        // message.
        var normalized = (paths ?? Array.Empty<string>())
            .Select(NormalizePath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var validSelections = new List<GameExecutableSelection>(normalized.Length);
        var messages = new List<string>();
        foreach (var path in normalized)
        {
            // Each distinct path is validated; invalid ones are reported by file name and skipped,
            // while valid ones are kept in input order.
            var result = GameExecutableValidator.Validate(path);
            if (!result.IsValid)
            {
                messages.Add(Path.GetFileName(path) + "：" + result.ErrorMessage);
                continue;
            }

            validSelections.Add(new GameExecutableSelection
            {
                ExecutablePath = result.NormalizedPath!,
                DisplayName = Path.GetFileName(result.NormalizedPath!),
                GameDirectory = result.GameDirectory!
            });
        }

        // Manual selection clears SelectedCandidate; candidate-driven callers keep it.
        if (!keepCandidate)
        {
            SetSelectedCandidate(null);
        }

        SelectedExecutables.Clear();
        foreach (var selection in validSelections)
        {
            SelectedExecutables.Add(selection);
        }

        // Only validated, normalized paths are frozen here, and CanStartScan depends on this list
        // being non-empty.
        SelectedExecutablePaths = validSelections
            .Select(selection => selection.ExecutablePath)
            .ToArray();
        SelectedExecutableCount = SelectedExecutablePaths.Count;
        SelectedExecutablePath = SelectedExecutablePaths.FirstOrDefault() ?? string.Empty;
        SelectedExecutableDisplayName = SelectedExecutablePaths.Count == 0
            ? "未选择"
            : string.Join("、", validSelections.Select(selection => selection.DisplayName));
        // With several selections only the first one's directory is shown as the path.
        GameDirectoryPath = validSelections.FirstOrDefault()?.GameDirectory ?? string.Empty;
        GameDirectoryDisplayName = BuildDirectoryDisplayName(validSelections);

        var selectedSet = SelectedExecutablePaths.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Checkbox states are rewritten under suppression so listeners can tell via
        // IsSynchronizingCandidateSelection that the change came from code; matching ignores case.
        _suppressCandidateSelection = true;
        foreach (var candidate in Candidates)
        {
            candidate.IsSelected = selectedSet.Contains(candidate.ExecutablePath);
        }
        _suppressCandidateSelection = false;

        // These properties have no generated notification, so changes are raised by hand.
        OnPropertyChanged(nameof(SelectedExecutablePaths));
        OnPropertyChanged(nameof(SelectedExecutables));
        OnPropertyChanged(nameof(CanStartScan));
        // With no valid path the message lists each rejection reason, or shows the default prompt
        // when nothing was rejected.
        if (SelectedExecutablePaths.Count == 0)
        {
            Status = "未选择";
            StatusMessage = messages.Count == 0
                ? "请选择游戏主程序（.exe），程序只检查所选程序及其实际依赖。"
                : string.Join(Environment.NewLine, messages);
            return;
        }

        // When some paths were rejected, the status reports a partial selection and the message
        // lists the reasons after the kept count.
        Status = messages.Count == 0 ? "已选择" : "部分选择无效";
        StatusMessage = messages.Count == 0
            ? $"已选择 {SelectedExecutablePaths.Count} 个游戏入口程序，可以开始扫描。"
            : $"已保留 {SelectedExecutablePaths.Count} 个有效 EXE。{Environment.NewLine}" + string.Join(Environment.NewLine, messages);
    }

    /// <summary>
    /// Counts distinct directories ignoring case; two EXEs in the same folder give 1 and the
    /// single-directory text, and EXEs in three folders give the count-of-3 text.
    /// </summary>
    private static string BuildDirectoryDisplayName(IReadOnlyList<GameExecutableSelection> selections)
    {
        var directories = selections.Select(selection => selection.GameDirectory)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return directories.Length switch
        {
            0 => "未选择",
            1 => "已就绪（仅在本机读取）",
            _ => $"已就绪（{directories.Length} 个目录，仅在本机读取）"
        };
    }

    /// <summary>
    /// Identifies currently running games without selecting anything.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanDiscoverRunningGames))]
    public async Task DiscoverRunningGamesAsync()
    {
        // Guards direct calls that bypass the command's CanExecute.
        if (!CanDiscoverRunningGames)
        {
            return;
        }

        _discoveryCancellation?.Cancel();
        // A fresh source per run; its identity against _discoveryCancellation marks which run owns
        // the shared state.
        using var cancellation = new CancellationTokenSource();
        _discoveryCancellation = cancellation;
        IsDiscovering = true;
        DiscoveryStatusMessage = "正在识别当前运行中的程序，请稍候……";
        try
        {
            // Captured before the await so the earlier selection can be restored after candidates
            // are replaced.
            var previousPaths = SelectedExecutablePaths.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var result = await _scanService.DiscoverRunningExecutablesAsync(cancellation.Token);
            // Stops without touching candidates if manual selection replaced or cancelled this run
            // while it awaited.
            if (!ReferenceEquals(_discoveryCancellation, cancellation) || cancellation.IsCancellationRequested)
            {
                return;
            }

            Candidates.Clear();
            foreach (var candidate in result.Candidates)
            {
                Candidates.Add(candidate);
            }
            OnPropertyChanged(nameof(HasCandidates));

            var highConfidence = Candidates
                .Where(candidate => candidate.Confidence == GameExecutableConfidence.High)
                .ToList();
            // Exactly one high-confidence candidate is auto-selected, which also cancels any scan
            // and resyncs checkboxes; with 3 candidates the message adds that 2 others need
            // confirming.
            if (highConfidence.Count == 1)
            {
                highConfidence[0].IsSelected = true;
                SetSelectedCandidate(highConfidence[0]);
                ApplySelectedExecutablePath(highConfidence[0].ExecutablePath, keepCandidate: true);
                DiscoveryStatusMessage = "已从真实游戏平台目录识别 1 个运行游戏，并已自动选中。"
                    + (Candidates.Count > 1 ? $"另有 {Candidates.Count - 1} 个候选需确认。" : string.Empty);
            }
            else if (Candidates.Count > 0)
            {
                // The earlier selection is restored only if every previously selected path is a
                // high-confidence candidate: previous {a,b} with high {a,b,c} gives 2 == 2 and is
                // kept, while previous {a,d} gives 1 != 2 and is cleared; an empty previous
                // selection is also cleared.
                var matchingPreviousCandidates = highConfidence
                    .Where(candidate => previousPaths.Contains(candidate.ExecutablePath))
                    .ToArray();
                if (matchingPreviousCandidates.Length > 0 && matchingPreviousCandidates.Length == previousPaths.Count)
                {
                    // Discovery has ended here; SetCandidateSelection ignores calls while IsDiscovering is set.
                    IsDiscovering = false;
                    SetCandidateSelection(matchingPreviousCandidates);
                }
                else
                {
                    // Clears the selection and SelectedCandidate so no stale path survives a new
                    // candidate list.
                    ApplySelectedExecutablePath(string.Empty, keepCandidate: false);
                }
                DiscoveryStatusMessage = highConfidence.Count > 0
                    ? $"发现 {highConfidence.Count} 个真实游戏平台候选，请按程序名或窗口标题选择。"
                    : $"发现 {Candidates.Count} 个需要确认的全屏程序，未发现可确认的游戏，请手动选择。";
            }
            else if (result.SkippedProcessCount > 0)
            {
                // Reached only when no candidates were returned but some processes were skipped by
                // the service.
                DiscoveryStatusMessage = $"未发现可确认的游戏，已跳过 {result.SkippedProcessCount} 个无法安全读取的进程；仍可手动选择 EXE。";
            }
            else
            {
                DiscoveryStatusMessage = "未发现可确认的游戏；请启动游戏后重试，或手动选择 EXE。";
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation and other failures leave the previous candidate list untouched.
            DiscoveryStatusMessage = "自动识别已取消，仍可手动选择 EXE。";
        }
        catch (Exception ex)
        {
            DiscoveryStatusMessage = "自动识别未完成：" + ex.Message + "；仍可手动选择 EXE。";
        }
        finally
        {
            // Only the owning run resets the flag; if manual selection nulled the field, that
            // method already cleared IsDiscovering.
            if (ReferenceEquals(_discoveryCancellation, cancellation))
            {
                _discoveryCancellation = null;
                IsDiscovering = false;
            }
        }
    }

    /// <summary>
    /// Wraps the assignment in suppression so the generated change hook does not replace the
    /// selection again.
    /// </summary>
    private void SetSelectedCandidate(GameExecutableCandidate? candidate)
    {
        _suppressCandidateSelection = true;
        SelectedCandidate = candidate;
        _suppressCandidateSelection = false;
    }

    /// <summary>
    /// Called by the toolkit after SelectedCandidate changes; a user pick replaces the whole
    /// selection with that single candidate's path.
    /// </summary>
    partial void OnSelectedCandidateChanged(GameExecutableCandidate? value)
    {
        if (!_suppressCandidateSelection && value is not null)
        {
            ApplySelectedExecutablePath(value.ExecutablePath, keepCandidate: true);
        }
    }


    /// <summary>
    /// Starts an asynchronous read-only scan of the selected EXE.
    /// </summary>
    [RelayCommand]
    public async Task StartScanAsync()
    {
        // CanStartScan is not wired as CanExecute, so busy state is checked here.
        if (IsScanning || IsDiscovering)
        {
            return;
        }

        // Old results are cleared before validation so a rejected attempt never shows earlier
        // output.
        ClearResultState();
        var requestPaths = SelectedExecutablePaths
            .Select(NormalizePath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (requestPaths.Length == 0)
        {
            Status = "未选择";
            StatusMessage = "请先选择游戏主程序（.exe），未执行扫描。";
            return;
        }

        // Paths are re-validated at scan time, and unlike selection, a single invalid path aborts
        // the whole scan.
        var invalidSelections = requestPaths
            .Select(path => (Path: path, Validation: GameExecutableValidator.Validate(path)))
            .Where(item => !item.Validation.IsValid)
            .ToArray();
        if (invalidSelections.Length > 0)
        {
            Status = "选择无效";
            StatusMessage = string.Join(
                Environment.NewLine,
                invalidSelections.Select(item => Path.GetFileName(item.Path) + "：" + item.Validation.ErrorMessage));
            return;
        }

        // Captured before the await for the staleness checks below.
        var requestVersion = _selectionVersion;
        using var cancellation = new CancellationTokenSource();
        _scanCancellation = cancellation;
        IsScanning = true;
        Status = "扫描中";
        StatusMessage = "正在只读解析入口 EXE 和游戏目录顶层 DLL 的 PE 导入表……";

        try
        {
            var result = await _scanService.ScanAsync(requestPaths, cancellation.Token);

            // The result is dropped if the version changed or the frozen path list no longer
            // matches element by element, ignoring case.
            if (requestVersion != _selectionVersion
                || requestPaths.Length != SelectedExecutablePaths.Count
                || requestPaths.Where((path, index) => !string.Equals(path, SelectedExecutablePaths[index], StringComparison.OrdinalIgnoreCase)).Any())
            {
                return;
            }

            // The service can still reject the executable; its reason is shown when given,
            // otherwise a generic message.
            if (!result.IsExecutableValid)
            {
                Status = "选择无效";
                StatusMessage = result.IncompleteReason ?? "所选文件不是有效的 PE 可执行文件，未执行扫描。";
                return;
            }

            ApplyResult(result);
        }
        catch (OperationCanceledException) when (requestVersion != _selectionVersion)
        {
            // Ignore stale cancellation triggered by the new selection.
            return;
        }
        catch (Exception ex)
        {
            // Cancellations with an unchanged version also land here and are shown as a scan
            // failure; stale failures are ignored.
            if (requestVersion != _selectionVersion)
            {
                return;
            }

            ClearResultState();
            Status = "扫描失败";
            StatusMessage = "游戏依赖扫描失败：" + ex.Message;
            return;
        }
        finally
        {
            // A stale scan leaves IsScanning and the field alone, since the newer selection
            // already reset them.
            if (requestVersion == _selectionVersion)
            {
                IsScanning = false;
                _scanCancellation = null;
            }
        }
    }

    /// <summary>
    /// Copies a scan result into the bound properties; CanStartScan stays as it was because the
    /// selection is unchanged.
    /// </summary>
    private void ApplyResult(GameDependencyScanResult result)
    {
        Issues.Clear();
        foreach (var issue in result.Issues)
        {
            Issues.Add(issue);
        }

        // Falls back to the single GameDirectory when the result lists no directories.
        GameDirectoryPath = result.GameDirectories.FirstOrDefault() ?? result.GameDirectory;
        GameDirectoryDisplayName = result.GameDirectories.Count switch
        {
            0 => "未选择",
            1 => "已完成本机读取",
            _ => $"已完成本机读取（{result.GameDirectories.Count} 个目录）"
        };
        ScannedModuleCount = result.ScannedModuleCount;
        ScannedModulePaths = result.ScannedModulePaths;
        IsComplete = result.IsComplete;
        IncompleteReason = result.IncompleteReason ?? string.Empty;
        HasScanResult = true;
        // HasNoIssues becomes true only here, after a result exists.
        HasIssues = Issues.Count > 0;
        HasNoIssues = !HasIssues;

        // An incomplete result is still applied, but the status and message flag it and carry the
        // service's reason.
        Status = result.IsComplete ? "扫描完成" : "扫描完成（结果可能不完整）";
        StatusMessage = result.IsComplete
            ? HasIssues
                ? $"扫描完成：以下结果来自 {SelectedExecutablePaths.Count} 个所选游戏程序及其实际依赖的 PE 导入解析。"
                : $"已检查 {SelectedExecutablePaths.Count} 个具体游戏程序及依赖，未发现缺失 DLL。"
            : "扫描完成但结果可能不完整：" + result.IncompleteReason;
    }

    /// <summary>
    /// Resets result properties only; the selection and candidate list are left as they are.
    /// </summary>
    private void ClearResultState()
    {
        Issues.Clear();
        HasScanResult = false;
        HasIssues = false;
        HasNoIssues = false;
        IsComplete = false;
        IncompleteReason = string.Empty;
        ScannedModuleCount = 0;
        ScannedModulePaths = Array.Empty<string>();
    }

    /// <summary>
    /// Trims and expands to an absolute path, so a relative name resolves against the current
    /// directory; malformed input returns empty, which every caller filters out.
    /// </summary>
    private static string NormalizePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        try
        {
            return Path.GetFullPath(path.Trim());
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException)
        {
            return string.Empty;
        }
    }
}
