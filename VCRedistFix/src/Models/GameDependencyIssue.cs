/*
 * Models the results of a game dependency scan. GameDependencyIssue describes one problem and
 * turns its enum values and paths into Chinese display text. GameDependencyResolution records the
 * outcome of one dependency lookup. GameDependencyScanResult gathers the executables, directories,
 * scanned modules, resolutions and issues of one scan, together with a completeness flag and
 * reason. All properties are init-only, so each object is filled in once through an object
 * initializer.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VCRedistFix.Models;

public sealed class GameDependencyIssue
{
    public GameDependencyIssueKind Kind { get; init; }

    public string SourceModuleName { get; init; } = "";

    public string SourceModulePath { get; init; } = "";

    public string DependencyName { get; init; } = "";

    public GameImportKind ImportKind { get; init; }

    public string? ResolvedPath { get; init; }

    public GameDependencyResolutionStatus ResolutionStatus { get; init; }

    public GameDependencySeverity Severity { get; init; }

    public IReadOnlyList<string> CheckedPaths { get; init; } = [];

    public string Recommendation { get; init; } = "";

    /// <summary>
    /// Uses the file name from SourceModulePath, then from SourceModuleName, then a fixed
    /// placeholder; for example, the path "D:/Game/bin/engine.dll" gives "engine.dll".
    /// </summary>
    public string SourceModuleDisplayName => DisplayFileName(SourceModulePath, SourceModuleName);

    /// <summary>
    /// Any Kind value without its own arm, including values added later, shows the generic
    /// diagnostic label.
    /// </summary>
    public string KindDisplay => Kind switch
    {
        GameDependencyIssueKind.MissingDependency => "缺失依赖",
        GameDependencyIssueKind.UnreadableModule => "模块不可读",
        GameDependencyIssueKind.InvalidPeModule => "无效 PE 模块",
        GameDependencyIssueKind.UnresolvedImport => "导入未解析",
        _ => "依赖诊断"
    };

    /// <summary>
    /// Every import kind other than DelayLoadImport is labelled as a normal import.
    /// </summary>
    public string ImportKindDisplay =>
        ImportKind == GameImportKind.DelayLoadImport ? "延迟导入" : "普通导入";

    /// <summary>
    /// The default arm covers the informational level and any unlisted severity.
    /// </summary>
    public string SeverityDisplay => Severity switch
    {
        GameDependencySeverity.Warning => "警告",
        GameDependencySeverity.Error => "错误",
        _ => "信息"
    };

    /// <summary>
    /// Any status not listed, including resolved, falls to the default "resolved" label, so a new
    /// enum value would display as resolved.
    /// </summary>
    public string ResolutionStatusDisplay => ResolutionStatus switch
    {
        GameDependencyResolutionStatus.Missing => "在本次可验证范围内未找到",
        GameDependencyResolutionStatus.ApiSetContract => "Windows API-set 合约",
        GameDependencyResolutionStatus.Unreadable => "无法读取",
        GameDependencyResolutionStatus.InvalidPe => "无效 PE",
        GameDependencyResolutionStatus.Unresolved => "未解析",
        _ => "已解析"
    };

    /// <summary>
    /// A resolved path takes precedence over checked paths.
    /// </summary>
    public string PathEvidenceDisplay
    {
        get
        {
            if (ResolvedPath is not null)
            {
                return $"解析文件：{DisplayFileName(ResolvedPath)}";
            }

            // Candidate file names are de-duplicated case-insensitively, keeping the first
            // spelling: "C:/a/x.dll" and "C:/b/X.DLL" show as "x.dll" once. An empty list gives
            // the "no candidate path check" text.
            return CheckedPaths.Count == 0
                ? "未执行候选路径检查"
                : $"已检查候选文件：{string.Join("、", CheckedPaths.Select(path => DisplayFileName(path)).Distinct(System.StringComparer.OrdinalIgnoreCase))}";
        }
    }

    /// <summary>
    /// The fallback is used only when the path yields no usable file name.
    /// </summary>
    private static string DisplayFileName(string path, string? fallback = null)
        => TryGetFileName(path) ?? TryGetFileName(fallback) ?? "文件名不可用";

    /// <summary>
    /// Returns null for null or blank input, for a path that ends in a separator (GetFileName
    /// returns empty), and when GetFileName throws ArgumentException, so the display properties
    /// never throw for these inputs.
    /// </summary>
    private static string? TryGetFileName(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        try
        {
            var fileName = Path.GetFileName(path);
            return string.IsNullOrWhiteSpace(fileName) ? null : fileName;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
}

/// <summary>
/// Has the same lookup fields as GameDependencyIssue but no Kind or Severity, so it records every
/// lookup outcome, not just the problems.
/// </summary>
public sealed class GameDependencyResolution
{
    public string SourceModuleName { get; init; } = "";

    public string SourceModulePath { get; init; } = "";

    public string DependencyName { get; init; } = "";

    public GameImportKind ImportKind { get; init; }

    public string? ResolvedPath { get; init; }

    public GameDependencyResolutionStatus ResolutionStatus { get; init; }

    public IReadOnlyList<string> CheckedPaths { get; init; } = [];

    public string Recommendation { get; init; } = "";
}

public sealed class GameDependencyScanResult
{
    public bool IsExecutableValid { get; init; }

    /// <summary>
    /// When false, IncompleteReason should explain why; the two are stored independently.
    /// </summary>
    public bool IsComplete { get; init; }

    public string? IncompleteReason { get; init; }

    public string ExecutablePath { get; init; } = "";

    /// <summary>
    /// The single-value and list forms of the executable and directory paths are separate
    /// properties, and nothing here keeps them in step.
    /// </summary>
    public IReadOnlyList<string> ExecutablePaths { get; init; } = [];

    public string GameDirectory { get; init; } = "";

    public IReadOnlyList<string> GameDirectories { get; init; } = [];

    public IReadOnlyList<string> ScannedModulePaths { get; init; } = [];

    /// <summary>
    /// Stored separately from ScannedModulePaths, so the two can differ.
    /// </summary>
    public int ScannedModuleCount { get; init; }

    public IReadOnlyList<GameModuleRecord> Modules { get; init; } = [];

    public IReadOnlyList<GameDependencyResolution> Resolutions { get; init; } = [];

    public IReadOnlyList<GameDependencyIssue> Issues { get; init; } = [];

    /// <summary>
    /// Defaults to the UTC time at construction unless the initializer sets it.
    /// </summary>
    public System.DateTime CompletedAtUtc { get; init; } = System.DateTime.UtcNow;
}
