/*
 * Models junk-file scan results in layers. A JunkFileItem is one file, a JunkFileCategoryResult
 * holds a count and items for one category, a JunkFileScanSummary combines the three categories
 * and enforces the count invariant, and a JunkFileScanSnapshot wraps the summary with the scanned
 * directories, completeness and a timestamp. Objects are built in that order, and each constructor
 * copies or checks its inputs, so a finished object does not change. Display properties turn enum
 * values, nulls and blank text into Chinese labels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VCRedistFix.Models;

/// <summary>
/// Immutable-by-convention junk file item.
/// </summary>
public sealed class JunkFileItem
{
    public JunkFileItem(
        JunkFileCategory category,
        string path,
        DateTime? lastWriteTimeUtc,
        string extension,
        JunkFileAccessStatus accessStatus,
        string reason,
        long? lengthBytes = null)
    {
        Category = category;
        Path = path;
        LastWriteTimeUtc = lastWriteTimeUtc;
        // An explicit length wins. Otherwise the constructor reads the file size from disk, so
        // building an item without a length touches the filesystem and gives null when the read
        // fails.
        LengthBytes = lengthBytes ?? TryReadLength(path);
        Extension = extension;
        AccessStatus = accessStatus;
        Reason = reason;
    }

    public JunkFileCategory Category { get; }

    /// <summary>
    /// Every category other than the two listed shows the optional-cleanup label.
    /// </summary>
    public string CategoryDisplayName => Category switch
    {
        JunkFileCategory.RecommendedDeletion => "建议删除",
        JunkFileCategory.RecommendedRetention => "建议保留",
        _ => "可选清理"
    };

    public string Path { get; }

    public string FileNameDisplay
    {
        get
        {
            // Catches every exception, so a bad stored path yields the placeholder instead of
            // failing a UI binding.
            try
            {
                var fileName = System.IO.Path.GetFileName(Path);
                return string.IsNullOrWhiteSpace(fileName) ? "文件名不可用" : fileName;
            }
            catch
            {
                return "文件名不可用";
            }
        }
    }

    public DateTime? LastWriteTimeUtc { get; }

    public long? LengthBytes { get; }

    /// <summary>
    /// Alias of LengthBytes; both always return the same value.
    /// </summary>
    public long? FileSizeBytes => LengthBytes;

    /// <summary>
    /// Shows the stored value with a "UTC" suffix and no time-zone conversion.
    /// </summary>
    public string LastWriteTimeDisplay
        => LastWriteTimeUtc.HasValue ? $"{LastWriteTimeUtc.Value:yyyy-MM-dd HH:mm:ss} UTC" : "不可用";

    public string Extension { get; }

    public string ExtensionDisplay
        => string.IsNullOrWhiteSpace(Extension) ? "无扩展名" : Extension;

    public JunkFileAccessStatus AccessStatus { get; }

    /// <summary>
    /// Unlisted statuses fall to the "access status unavailable" label.
    /// </summary>
    public string AccessStatusDisplay => AccessStatus switch
    {
        JunkFileAccessStatus.Readable => "可访问",
        JunkFileAccessStatus.Occupied => "可能被占用",
        JunkFileAccessStatus.Inaccessible => "不可访问",
        _ => "访问状态不可用"
    };

    public string Reason { get; }

    /// <summary>
    /// Any failure, such as a missing file or denied access, gives null instead of an exception.
    /// </summary>
    private static long? TryReadLength(string path)
    {
        try
        {
            return new FileInfo(path).Length;
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>
/// Count and item list for one category. If details are unavailable, Count remains honest
/// (or null) and the reason explains what cannot be shown safely.
/// </summary>
public sealed class JunkFileCategoryResult
{
    public JunkFileCategoryResult(
        JunkFileCategory category,
        int? count,
        IReadOnlyList<JunkFileItem> items,
        bool detailsAvailable,
        string? detailsUnavailableReason)
    {
        Category = category;
        // Count may be null, and it is not checked against Items.Count; the items can be fewer
        // than the count when details are limited.
        Count = count;
        // Copies into a new array so later changes to the caller's list do not show here; a null
        // list throws.
        Items = (items ?? throw new ArgumentNullException(nameof(items))).ToArray();
        DetailsAvailable = detailsAvailable;
        DetailsUnavailableReason = detailsUnavailableReason;
    }

    public JunkFileCategory Category { get; }

    public string CategoryDisplayName => Category switch
    {
        JunkFileCategory.RecommendedDeletion => "建议删除",
        JunkFileCategory.RecommendedRetention => "建议保留",
        _ => "可选清理"
    };

    public int? Count { get; }

    public string CountDisplay => Count?.ToString() ?? "不可用";

    public IReadOnlyList<JunkFileItem> Items { get; }

    public bool DetailsAvailable { get; }

    public string? DetailsUnavailableReason { get; }

    /// <summary>
    /// Arm order matters. A count of 0 always reads "no files", even when details are unavailable.
    /// Null uses the reason or "category count unavailable". Any other count with details reads as
    /// real details; without details it falls back to "exceeds detail display limit". For example,
    /// a count of 500 with DetailsAvailable false and no reason gives that limit text.
    /// </summary>
    public string DetailsStatusText => Count switch
    {
        0 => "无文件",
        null => "明细不可用：" + (DetailsUnavailableReason ?? "分类计数不可用"),
        _ when DetailsAvailable => "已显示真实明细",
        _ => "明细不可用：" + (DetailsUnavailableReason ?? "超过明细展示上限")
    };
}

/// <summary>
/// A single consistent junk-file result. CountsAvailable=false means the filesystem could
/// not finish all category reads; category counts then remain unavailable instead of
/// merging inconsistent readings.
/// </summary>
public sealed class JunkFileScanSummary
{
    public JunkFileScanSummary(
        int totalCount,
        bool countsAvailable,
        string? countsUnavailableReason,
        JunkFileCategoryResult recommendedDeletion,
        JunkFileCategoryResult recommendedRetention,
        JunkFileCategoryResult optionalCleanup,
        bool isPartial = false,
        string? partialReason = null)
    {
        // Negative totals are clamped, for example -3 becomes 0, before the sum check below runs.
        TotalCount = Math.Max(0, totalCount);
        CountsAvailable = countsAvailable;
        CountsUnavailableReason = countsUnavailableReason;
        IsPartial = isPartial;
        PartialReason = partialReason;
        RecommendedDeletion = recommendedDeletion;
        RecommendedRetention = recommendedRetention;
        OptionalCleanup = optionalCleanup;

        // Only when counts are marked available, all three category counts must be present and add
        // up to TotalCount. For example, 2 + 3 + 5 passes with a total of 10 and throws with a
        // total of 9. Unavailable counts skip the check, and the category results must be non-null
        // when it runs.
        if (CountsAvailable &&
            (!RecommendedDeletion.Count.HasValue ||
             !RecommendedRetention.Count.HasValue ||
             !OptionalCleanup.Count.HasValue ||
             RecommendedDeletion.Count.Value + RecommendedRetention.Count.Value + OptionalCleanup.Count.Value != TotalCount))
        {
            throw new ArgumentException("可用垃圾分类计数必须来自同一份快照且总和等于总数。", nameof(totalCount));
        }
    }

    public int TotalCount { get; }

    public string TotalCountDisplay => TotalCount.ToString();

    public bool CountsAvailable { get; }

    public string? CountsUnavailableReason { get; }

    public bool IsPartial { get; }

    public string? PartialReason { get; }

    /// <summary>
    /// Gives three texts: available and partial (with the reason or a fallback), available and
    /// complete, or unavailable, where the total covers only the files actually scanned.
    /// </summary>
    public string CountsStatusText
        => CountsAvailable
            ? IsPartial
                ? "本次仅统计已扫描文件，未扫描部分未计入；原因：" + (PartialReason ?? "无法确认扫描全集") + "。"
                : "三类计数来自同一份真实扫描快照。"
            : "分类计数不可用：" + (CountsUnavailableReason ?? "无法确认扫描全集") + "。总数仅表示本次实际扫描到的文件。";

    public JunkFileCategoryResult RecommendedDeletion { get; }

    public JunkFileCategoryResult RecommendedRetention { get; }

    public JunkFileCategoryResult OptionalCleanup { get; }

    /// <summary>
    /// Combined detail view still groups labels by category; each category's item list is
    /// also available separately for clearer detail rendering.
    /// </summary>
    public IReadOnlyList<JunkFileItem> DetailItems
        => RecommendedDeletion.Items
            .Concat(RecommendedRetention.Items)
            .Concat(OptionalCleanup.Items)
            .ToArray();

    /// <summary>
    /// Builds the full concatenated array on every access just to test its length.
    /// </summary>
    public bool HasDetailItems => DetailItems.Count > 0;

    /// <summary>
    /// False whenever counts are unavailable, even with a total of 0, so an unconfirmed scan is
    /// never reported as empty.
    /// </summary>
    public bool IsEmpty => CountsAvailable && TotalCount == 0;
}

public sealed class JunkFileScanSnapshot
{
    /// <summary>
    /// Stamps the current UTC time at construction.
    /// </summary>
    public JunkFileScanSnapshot(
        JunkFileScanSummary summary,
        IReadOnlyList<string> scannedCandidateDirectories,
        bool isComplete,
        string? incompleteReason)
        : this(summary, scannedCandidateDirectories, isComplete, incompleteReason, DateTime.UtcNow)
    {
    }

    public JunkFileScanSnapshot(
        JunkFileScanSummary summary,
        IReadOnlyList<string> scannedCandidateDirectories,
        bool isComplete,
        string? incompleteReason,
        DateTime scannedAtUtc)
    {
        Summary = summary ?? throw new ArgumentNullException(nameof(summary));
        // Copies the list without null, empty or whitespace entries; a null list throws.
        ScannedCandidateDirectories = (scannedCandidateDirectories ?? throw new ArgumentNullException(nameof(scannedCandidateDirectories)))
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .ToArray();
        // The completeness flag and its reason are stored as given; nothing requires a reason when
        // IsComplete is false.
        IsComplete = isComplete;
        IncompleteReason = incompleteReason;
        ScannedAtUtc = scannedAtUtc;
    }

    public JunkFileScanSummary Summary { get; }

    public IReadOnlyList<string> ScannedCandidateDirectories { get; }

    public bool IsComplete { get; }

    public string? IncompleteReason { get; }

    public DateTime ScannedAtUtc { get; }
}
