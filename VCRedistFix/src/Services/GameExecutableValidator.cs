/*
 * Checks one chosen game .exe path in a fixed order and stops at the first failure: an empty or
 * unresolvable path, a wrong extension, a missing file, a missing directory, an unreadable file,
 * then a PeModuleReader parse. A failure returns IsValid false with the normalized path and a
 * user-facing message, while success returns the full path and its containing directory.
 * Normalization and the readability probe turn the listed file-system exceptions into failures, so
 * Validate reports these problems through its result.
 */
using System.IO;
using VCRedistFix.Models;

namespace VCRedistFix.Services;

public sealed class GameExecutableValidationResult
{
    public bool IsValid { get; init; }

    public string NormalizedPath { get; init; } = string.Empty;

    public string GameDirectory { get; init; } = string.Empty;

    public string ErrorMessage { get; init; } = string.Empty;
}

/// <summary>
/// Deterministic format validator for a single game-executable candidate.
/// Performs only name, containing-directory and PE parsing checks.
/// </summary>
public static class GameExecutableValidator
{
    public static GameExecutableValidationResult Validate(string executablePath)
    {
        // A blank path and one that GetFullPath rejects both become empty and get the same message
        // asking to choose a file; relative paths resolve against the current directory.
        var normalizedPath = NormalizePath(executablePath);
        if (string.IsNullOrWhiteSpace(normalizedPath))
        {
            return Invalid(string.Empty, "请先选择游戏主程序（.exe）。");
        }

        var extension = Path.GetExtension(normalizedPath);
        if (!string.Equals(extension, ".exe", StringComparison.OrdinalIgnoreCase))
        {
            return Invalid(normalizedPath, "所选文件不是有效的游戏 .exe 文件。");
        }

        if (!File.Exists(normalizedPath))
        {
            return Invalid(normalizedPath, "所选游戏文件不存在，请重新选择游戏主程序（.exe）。");
        }

        var directory = Path.GetDirectoryName(normalizedPath);
        // GetDirectoryName gives null for a root path, and this check catches that case too.
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
        {
            return Invalid(normalizedPath, "游戏主程序所在目录不存在或不可访问，请重新选择文件。");
        }

        if (!IsReadableFile(normalizedPath))
        {
            return Invalid(normalizedPath, "无法读取所选游戏程序，请检查文件权限或文件是否被占用。");
        }

        // The reader's own error text is preferred over the generic message when it supplies one.
        if (!PeModuleReader.TryRead(normalizedPath, out _, out var peError))
        {
            return Invalid(normalizedPath, peError ?? "所选文件不是有效的 PE 可执行文件，无法扫描。");
        }

        return new GameExecutableValidationResult
        {
            IsValid = true,
            NormalizedPath = normalizedPath,
            GameDirectory = directory,
        };
    }

    private static GameExecutableValidationResult Invalid(string normalizedPath, string message)
        => new()
        {
            NormalizedPath = normalizedPath,
            ErrorMessage = message,
        };

    private static string NormalizePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        try
        {
            return Path.GetFullPath(path.Trim());
        }
        catch (Exception ex) when (
            ex is ArgumentException ||
            ex is IOException ||
            ex is NotSupportedException ||
            ex is System.Security.SecurityException)
        {
            return string.Empty;
        }
    }

    private static bool IsReadableFile(string path)
    {
        try
        {
            // Sharing ReadWrite and Delete lets the open succeed while another process, such as
            // the running game, holds the file; the open itself is the test, and any listed
            // exception returns false.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 4096, FileOptions.SequentialScan);
            return stream.Length >= 0;
        }
        catch (Exception ex) when (
            ex is ArgumentException ||
            ex is IOException ||
            ex is UnauthorizedAccessException ||
            ex is NotSupportedException ||
            ex is System.Security.SecurityException)
        {
            return false;
        }
    }
}
