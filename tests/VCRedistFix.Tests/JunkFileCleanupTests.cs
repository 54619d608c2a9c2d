/*
 * Tests JunkFileCleanupService, which sends the files listed in a scan snapshot to a recycle bin.
 * The snapshots are built by hand from files written in a temp folder. Each item keeps the write
 * time and length seen at creation, and a recording bin stands in for the Windows one. The first
 * test covers each per-item outcome, and the second covers refusing the whole queue when the
 * listed items do not match the category count.
 */
using VCRedistFix.Models;
using VCRedistFix.Services;
using Xunit;

namespace VCRedistFix.Tests;

public sealed class JunkFileCleanupTests : IDisposable
{
    private readonly string _temp = Directory.CreateTempSubdirectory("dlldoctor-junk-").FullName;

    /// <summary>
    /// A second folder outside the scanned root supplies an item that must be skipped.
    /// </summary>
    private readonly string _outside = Directory.CreateTempSubdirectory("dlldoctor-outside-").FullName;

    public void Dispose()
    {
        Directory.Delete(_temp, recursive: true);
        Directory.Delete(_outside, recursive: true);
    }

    /// <summary>
    /// Writes the file first, then captures its last write time and length; cleanup compares these
    /// with the file as it is later.
    /// </summary>
    private static JunkFileItem Snapshot(string path)
    {
        File.WriteAllText(path, "junk");
        return new JunkFileItem(JunkFileCategory.RecommendedDeletion, path, File.GetLastWriteTimeUtc(path),
            Path.GetExtension(path), JunkFileAccessStatus.Readable, "临时文件", new FileInfo(path).Length);
    }

    /// <summary>
    /// Builds a consistent snapshot: the deletion count equals the number of items, the other
    /// categories are empty, and _temp is the only scanned root.
    /// </summary>
    private JunkFileScanSnapshot SnapshotOf(IReadOnlyList<JunkFileItem> deletionItems)
        => new(
            new JunkFileScanSummary(deletionItems.Count, true, null,
                new JunkFileCategoryResult(JunkFileCategory.RecommendedDeletion, deletionItems.Count, deletionItems, true, null),
                new JunkFileCategoryResult(JunkFileCategory.RecommendedRetention, 0, [], true, null),
                new JunkFileCategoryResult(JunkFileCategory.OptionalCleanup, 0, [], true, null)),
            [_temp], true, null);

    [Fact]
    public async Task Sends_unchanged_files_inside_the_scanned_folder_and_skips_or_fails_the_rest()
    {
        var deleted = Snapshot(Path.Combine(_temp, "a.tmp"));
        var changed = Snapshot(Path.Combine(_temp, "b.tmp"));
        var outside = Snapshot(Path.Combine(_outside, "c.tmp"));
        var refusedByBin = Snapshot(Path.Combine(_temp, "d.tmp"));
        // Growing the file after capture changes its length, so its snapshot no longer matches.
        File.AppendAllText(changed.Path, " grown after the scan");
        // The bin is given d.tmp's path, and that item's result is expected to be Failed.
        var bin = new RecordingRecycleBin(refusedByBin.Path);

        var result = await new JunkFileCleanupService(bin).CleanAsync(SnapshotOf([deleted, changed, outside, refusedByBin]));

        Assert.Equal([deleted.Path], bin.Recycled);
        // Worked: a.tmp is sent (1 success), d.tmp fails (1 failure), and b.tmp (changed) and
        // c.tmp (outside the root) are skipped (2).
        Assert.Equal((1, 1, 2), (result.SuccessfulCount, result.FailedCount, result.SkippedCount));
        // The item results follow input order, so the indexes 0 to 3 match a, b, c and d.
        Assert.Equal(JunkFileCleanupItemStatus.Succeeded, result.ItemResults[0].Status);
        Assert.Equal("文件已消失或快照元数据已变化", result.ItemResults[1].Reason);
        Assert.Equal("路径不在本次扫描的 Temp 候选目录内", result.ItemResults[2].Reason);
        Assert.Equal(JunkFileCleanupItemStatus.Failed, result.ItemResults[3].Status);
        // Skipped files are left in place, not recycled or deleted.
        Assert.True(File.Exists(changed.Path) && File.Exists(outside.Path));
    }

    [Fact]
    public async Task Refuses_the_whole_queue_when_details_do_not_match_the_count()
    {
        var item = Snapshot(Path.Combine(_temp, "a.tmp"));
        var bin = new RecordingRecycleBin();

        // Two files counted for deletion, but only one listed: the details are partial.
        var snapshot = new JunkFileScanSnapshot(
            new JunkFileScanSummary(2, true, null,
                new JunkFileCategoryResult(JunkFileCategory.RecommendedDeletion, 2, [item], true, null),
                new JunkFileCategoryResult(JunkFileCategory.RecommendedRetention, 0, [], true, null),
                new JunkFileCategoryResult(JunkFileCategory.OptionalCleanup, 0, [], true, null)),
            [_temp], true, null);

        var result = await new JunkFileCleanupService(bin).CleanAsync(snapshot);

        // On this mismatch nothing is recycled and no per-item results are made.
        Assert.Empty(bin.Recycled);
        Assert.True(result.WasNotQueued);
        // NotQueuedCount reports the summary's count of 2, not the single listed item.
        Assert.Equal(2, result.NotQueuedCount);
        Assert.Equal("建议删除分类数量与真实明细不一致", result.NotQueuedReason);
        Assert.Empty(result.ItemResults);
    }
}
