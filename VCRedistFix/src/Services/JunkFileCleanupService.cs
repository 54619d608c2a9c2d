/*
 * Sends the recommended-deletion items of a finished scan to the recycle bin one file at a time,
 * and records what happened to each. CleanAsync runs Clean on a worker thread. Clean first asks
 * TryGetDeletionItems whether the snapshot's recommended list is complete and consistent; if it is
 * not, Clean returns a result holding only the not-queued count and reason. Otherwise each item
 * goes through the cancellation, duplicate and TryValidateTarget checks before
 * IJunkFileRecycleBin.SendToRecycleBin is called. Every outcome is appended to the item list and
 * reported as a progress snapshot. TryValidateTarget relies on the path helpers at the end to keep
 * targets inside the scanned directories.
 */
using VCRedistFix.Models;

namespace VCRedistFix.Services;

/// <summary>
/// 清理进度快照，进度属于主动操作事实，不会改变已完成的后台扫描真相。
/// </summary>
public sealed class JunkFileCleanupProgress
{
    /// <summary>
    /// Clean builds one of these after every item. completedCount is successes plus failures plus
    /// skips so far, so for three items it goes 1, 2, 3 whatever each status was. totalCount is the
    /// size of the whole queue.
    /// </summary>
    public JunkFileCleanupProgress(
        int completedCount,
        int totalCount,
        string currentPath,
        JunkFileCleanupItemStatus status,
        string message)
    {
        CompletedCount = completedCount;
        TotalCount = totalCount;
        CurrentPath = currentPath;
        Status = status;
        Message = message;
    }

    public int CompletedCount
    {
        get;
    }

    public int TotalCount
    {
        get;
    }

    public string CurrentPath
    {
        get;
    }

    public JunkFileCleanupItemStatus Status
    {
        get;
    }

    public string Message
    {
        get;
    }
}

/// <summary>
/// 描述清理流程中每个文件实际进入回收站、失败或被安全跳过的行为事实。
/// </summary>
public sealed class JunkFileCleanupItemResult
{
    /// <summary>
    /// For skipped items Path is the raw snapshot path, but for succeeded or failed items it is the
    /// normalized full path. Reason is null on success.
    /// </summary>
    public JunkFileCleanupItemResult(string path, JunkFileCleanupItemStatus status, string reason)
    {
        Path = path;
        Status = status;
        Reason = reason;
    }

    public string Path
    {
        get;
    }

    public JunkFileCleanupItemStatus Status
    {
        get;
    }

    public string Reason
    {
        get;
    }
}

/// <summary>
/// 清理执行事实结果，保存 Windows API 的逐项事实，而不是从文件系统反推。
/// </summary>
public sealed class JunkFileCleanupResult
{
    /// <summary>
    /// The counts come from Clean's counters rather than from itemResults. They match the list only
    /// because Clean increments exactly one counter each time it adds an entry.
    /// </summary>
    public JunkFileCleanupResult(
        int successfulCount,
        int failedCount,
        int skippedCount,
        int notQueuedCount,
        string notQueuedReason,
        IReadOnlyList<JunkFileCleanupItemResult> itemResults)
    {
        SuccessfulCount = successfulCount;
        FailedCount = failedCount;
        SkippedCount = skippedCount;
        NotQueuedCount = notQueuedCount;
        NotQueuedReason = notQueuedReason;
        // ToArray takes a copy, so later changes to the caller's list do not reach ItemResults. A
        // null list throws instead of producing an empty result.
        ItemResults = (itemResults ?? throw new ArgumentNullException(nameof(itemResults))).ToArray();
    }

    public int SuccessfulCount
    {
        get;
    }

    /// <summary>
    /// Alias that returns the same value as SuccessfulCount.
    /// </summary>
    public int SuccessCount => SuccessfulCount;

    public int FailedCount
    {
        get;
    }

    public int SkippedCount
    {
        get;
    }

    public int NotQueuedCount
    {
        get;
    }

    public string NotQueuedReason
    {
        get;
    }

    public IReadOnlyList<JunkFileCleanupItemResult> ItemResults
    {
        get;
    }

    /// <summary>
    /// Recomputed from ItemResults on every access, and each access returns a new array.
    /// </summary>
    public IReadOnlyList<JunkFileCleanupItemResult> Failures =>
        ItemResults.Where(result => result.Status == JunkFileCleanupItemStatus.Failed).ToArray();

    public IReadOnlyList<JunkFileCleanupItemResult> Skips =>
        ItemResults.Where(result => result.Status == JunkFileCleanupItemStatus.Skipped).ToArray();

    public bool HasFailures => FailedCount > 0;

    /// <summary>
    /// True for a result built when TryGetDeletionItems refused the queue, which carries the
    /// recommended count and a reason. A run that reached the loop passes 0 and null, so it is
    /// false there.
    /// </summary>
    public bool WasNotQueued => NotQueuedCount > 0 || !string.IsNullOrWhiteSpace(NotQueuedReason);
}

/// <summary>
/// 将已扫描的建议删除项送入 Windows 回收站，不执行永久删除。
/// </summary>
public sealed class JunkFileCleanupService : IJunkFileCleanupService
{
    /// <summary>
    /// The only place a file is touched. Clean calls it once per item that passed validation, and
    /// any exception it throws turns that item into a Failed entry.
    /// </summary>
    private readonly IJunkFileRecycleBin _recycleBin;

    public JunkFileCleanupService(IJunkFileRecycleBin recycleBin)
    {
        _recycleBin = recycleBin ?? throw new ArgumentNullException(nameof(recycleBin));
    }

    public Task<JunkFileCleanupResult> CleanAsync(
        JunkFileScanSnapshot snapshot,
        IProgress<JunkFileCleanupProgress> progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // The token is also passed to Task.Run, so a token cancelled before the work starts yields
        // a cancelled task instead of a result. Once Clean is running, cancellation marks the
        // remaining items as skipped rather than throwing.
        return Task.Run(() => Clean(snapshot, progress, cancellationToken), cancellationToken);
    }

    private JunkFileCleanupResult Clean(
        JunkFileScanSnapshot snapshot,
        IProgress<JunkFileCleanupProgress> progress,
        CancellationToken cancellationToken)
    {
        // On refusal no counter starts and no file is touched. notQueuedCount says how many
        // recommended items were held back.
        if (!TryGetDeletionItems(snapshot, out var items, out var notQueuedCount, out var notQueuedReason))
        {
            return new JunkFileCleanupResult(0, 0, 0, notQueuedCount, notQueuedReason, Array.Empty<JunkFileCleanupItemResult>());
        }

        var itemResults = new List<JunkFileCleanupItemResult>(items.Count);
        var success = 0;
        var failed = 0;
        var skipped = 0;
        // Duplicates are judged on the raw snapshot path string, ignoring case, before any
        // normalization.
        var processedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var item in items)
        {
            // 每项操作前再次检查取消标记；已经送入回收站的文件不会被恢复。
            if (cancellationToken.IsCancellationRequested)
            {
                // Cancellation does not break the loop. Every remaining item gets a Skipped entry,
                // so ItemResults still has one entry per queued item and the last progress report
                // reaches TotalCount.
                skipped++;
                var canceled = new JunkFileCleanupItemResult(item.Path, JunkFileCleanupItemStatus.Skipped, "清理已取消");
                itemResults.Add(canceled);
                progress?.Report(new JunkFileCleanupProgress(
                    success + failed + skipped,
                    items.Count,
                    item.Path,
                    canceled.Status,
                    canceled.Reason));
                continue;
            }

            // This check comes after the cancellation check, so a duplicate seen after
            // cancellation is reported as cancelled. The first occurrence of a path is the one
            // that gets processed.
            if (!processedPaths.Add(item.Path))
            {
                skipped++;
                var duplicate = new JunkFileCleanupItemResult(
                    item.Path,
                    JunkFileCleanupItemStatus.Skipped,
                    "快照中存在重复路径");
                itemResults.Add(duplicate);
                progress?.Report(new JunkFileCleanupProgress(
                    success + failed + skipped,
                    items.Count,
                    item.Path,
                    duplicate.Status,
                    duplicate.Reason));
                continue;
            }

            // A validation refusal counts as skipped, not failed. Only an exception from the
            // recycle bin counts as a failure.
            if (!TryValidateTarget(snapshot, item, out var fullPath, out var skipReason))
            {
                skipped++;
                var skippedResult = new JunkFileCleanupItemResult(item.Path, JunkFileCleanupItemStatus.Skipped, skipReason);
                itemResults.Add(skippedResult);
                progress?.Report(new JunkFileCleanupProgress(
                    success + failed + skipped,
                    items.Count,
                    item.Path,
                    skippedResult.Status,
                    skippedResult.Reason));
                continue;
            }

            try
            {
                // fullPath is the normalized path that TryValidateTarget checked, so the file
                // moved is the one whose write time and length were just compared.
                _recycleBin.SendToRecycleBin(fullPath);
                success++;
                var deleted = new JunkFileCleanupItemResult(fullPath, JunkFileCleanupItemStatus.Succeeded, null);
                itemResults.Add(deleted);
                progress?.Report(new JunkFileCleanupProgress(
                    success + failed + skipped,
                    items.Count,
                    fullPath,
                    deleted.Status,
                    "已送入回收站"));
            }
            catch (Exception ex)
            {
                failed++;
                // ex.Message becomes the item reason, and the progress message carries the same
                // text behind a prefix.
                var failedResult = new JunkFileCleanupItemResult(fullPath, JunkFileCleanupItemStatus.Failed, ex.Message);
                itemResults.Add(failedResult);
                progress?.Report(new JunkFileCleanupProgress(
                    success + failed + skipped,
                    items.Count,
                    fullPath,
                    failedResult.Status,
                    "送入回收站失败：" + ex.Message));
            }
        }

        // Passing 0 and null keeps WasNotQueued false for any run that reached the loop, even one
        // where every item was skipped.
        return new JunkFileCleanupResult(success, failed, skipped, 0, null, itemResults);
    }

    /// <summary>
    /// Refuses the whole queue unless all of these hold, checked in this order: the summary counts
    /// are available, the recommended count is known, its details are available, the detail list
    /// length equals that count, and every entry is in the RecommendedDeletion category. The first
    /// check that fails supplies the reason. notQueuedCount is set from the recommended count
    /// before any check, so a count of 5 with 4 detail items fails and still reports NotQueuedCount
    /// 5.
    /// </summary>
    private static bool TryGetDeletionItems(
        JunkFileScanSnapshot snapshot,
        out IReadOnlyList<JunkFileItem> items,
        out int notQueuedCount,
        out string notQueuedReason)
    {
        items = Array.Empty<JunkFileItem>();
        notQueuedCount = 0;
        notQueuedReason = string.Empty;
        var summary = snapshot.Summary;
        var recommendation = summary.RecommendedDeletion;
        notQueuedCount = recommendation.Count ?? 0;
        if (!summary.CountsAvailable)
        {
            notQueuedReason = summary.CountsUnavailableReason ?? "分类数量不可用，不能安全建立清理队列";
            return false;
        }

        if (!recommendation.Count.HasValue)
        {
            notQueuedReason = "建议删除分类数量不可用";
            return false;
        }

        if (!recommendation.DetailsAvailable)
        {
            notQueuedReason = recommendation.DetailsUnavailableReason ?? "建议删除明细不可用";
            return false;
        }

        if (recommendation.Items.Count != recommendation.Count.Value)
        {
            notQueuedReason = "建议删除分类数量与真实明细不一致";
            return false;
        }

        if (recommendation.Items.Any(item => item.Category != JunkFileCategory.RecommendedDeletion))
        {
            notQueuedReason = "建议删除明细包含非建议删除项目";
            return false;
        }

        items = recommendation.Items;
        return true;
    }

    /// <summary>
    /// Checks run in this order: the snapshot recorded a write time and length; the path
    /// normalizes; it lies under a scanned candidate directory; it is an existing file, not a
    /// directory or reparse point; no directory between it and its root is a reparse point; and its
    /// current write time and length equal the snapshot's. The first failing check returns false
    /// with a reason.
    /// </summary>
    private static bool TryValidateTarget(
        JunkFileScanSnapshot snapshot,
        JunkFileItem item,
        out string fullPath,
        out string reason)
    {
        fullPath = string.Empty;
        reason = string.Empty;
        // 必须完成完整性、目录边界和当前文件身份校验后才调用删除 API。
        if (!item.LastWriteTimeUtc.HasValue || !item.LengthBytes.HasValue)
        {
            reason = "快照缺少文件时间或长度元数据";
            return false;
        }

        try
        {
            fullPath = Path.GetFullPath(item.Path);
        }
        catch (Exception ex)
        {
            reason = "路径无法规范化：" + ex.Message;
            return false;
        }

        // A copy is needed because a C# lambda cannot capture an out parameter such as fullPath.
        var candidatePath = fullPath;
        var roots = new List<string>();
        // Roots are rebuilt from the snapshot for every item. If none of them normalize, the list
        // stays empty and the containment check below rejects the file.
        foreach (var candidate in snapshot.ScannedCandidateDirectories)
        {
            try
            {
                var normalized = NormalizeDirectoryPath(candidate);
                if (!string.IsNullOrWhiteSpace(normalized))
                {
                    roots.Add(normalized);
                }
            }
            catch
            {
                // 忽略不能规范化的候选根，后续统一确认是否仍有有效扫描边界。
            }
        }

        // This containment test compares strings only. The attribute and parent-directory checks
        // that follow are the ones that look at the disk.
        if (!roots.Any(root => IsFileWithinDirectory(candidatePath, root)))
        {
            reason = "路径不在本次扫描的 Temp 候选目录内";
            return false;
        }

        try
        {
            var attributes = File.GetAttributes(fullPath);
            if ((attributes & FileAttributes.Directory) != 0)
            {
                reason = "目标是目录，不执行清理";
                return false;
            }

            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                reason = "目标是重解析点，不执行清理";
                return false;
            }

            // The first root that contains the file is used. With nested roots such as C:\T and
            // C:\T\a, the parent walk stops at whichever of them comes first in the snapshot list.
            var preferredRoot = roots.First(candidate => IsFileWithinDirectory(candidatePath, candidate));
            // This call sits inside the try, so a parent directory that is missing or unreadable
            // ends up in the catch blocks below as a skip reason.
            if (!AreParentDirectoriesSafe(candidatePath, preferredRoot, out reason))
            {
                return false;
            }

            var currentWriteTimeUtc = File.GetLastWriteTimeUtc(fullPath);
            var currentLengthBytes = new FileInfo(fullPath).Length;
            // Any difference in write time or length means the file changed after the scan, so it
            // is skipped rather than recycled. The time must match exactly, to the tick.
            if (currentWriteTimeUtc != item.LastWriteTimeUtc.Value || currentLengthBytes != item.LengthBytes.Value)
            {
                reason = "文件已消失或快照元数据已变化";
                return false;
            }
        }
        catch (FileNotFoundException)
        {
            reason = "文件已消失";
            return false;
        }
        catch (DirectoryNotFoundException)
        {
            reason = "文件所在目录已消失";
            return false;
        }
        catch (Exception ex)
        {
            reason = "无法验证文件安全属性：" + ex.Message;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Walks from the file's parent up toward root and rejects any directory on the way that is a
    /// reparse point, root included. For C:\T\a\x.tmp with root C:\T it checks C:\T\a, then C:\T,
    /// and returns true. If the walk passes the drive root without meeting root, GetDirectoryName
    /// returns null and the method returns false.
    /// </summary>
    private static bool AreParentDirectoriesSafe(string fullPath, string root, out string reason)
    {
        reason = string.Empty;
        var current = Path.GetDirectoryName(fullPath);
        while (!string.IsNullOrWhiteSpace(current))
        {
            var candidate = NormalizeDirectoryPath(current);
            if ((File.GetAttributes(candidate) & FileAttributes.ReparsePoint) != 0)
            {
                reason = "文件所在目录包含重解析点，不执行清理";
                return false;
            }

            if (string.Equals(candidate, root, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            current = Path.GetDirectoryName(candidate);
        }

        reason = "无法确认文件位于已扫描目录内";
        return false;
    }

    /// <summary>
    /// Trims trailing separators so that directory strings compare equal, but leaves a bare root
    /// alone. C:\Temp\ becomes C:\Temp, while C:\ stays unchanged because its length does not
    /// exceed its root's.
    /// </summary>
    private static string NormalizeDirectoryPath(string path)
    {
        var fullPath = Path.GetFullPath(path);
        var root = Path.GetPathRoot(fullPath);
        if (!string.IsNullOrEmpty(root) && fullPath.Length > root.Length)
        {
            return fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        return fullPath;
    }

    /// <summary>
    /// A path equal to the directory itself does not count as inside it. A separator is appended
    /// before the prefix test, so C:\Temp2\x.tmp is not inside C:\Temp. A root that already ends in
    /// a separator, such as C:\, gets none added. Case is ignored.
    /// </summary>
    private static bool IsFileWithinDirectory(string filePath, string directoryPath)
    {
        var fullFile = Path.GetFullPath(filePath);
        var fullDirectory = NormalizeDirectoryPath(directoryPath);
        if (string.Equals(fullFile, fullDirectory, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var separator = fullDirectory.EndsWith(Path.DirectorySeparatorChar)
            || fullDirectory.EndsWith(Path.AltDirectorySeparatorChar)
            ? string.Empty
            : Path.DirectorySeparatorChar.ToString();
        return fullFile.StartsWith(
            fullDirectory + separator,
            StringComparison.OrdinalIgnoreCase);
    }
}
