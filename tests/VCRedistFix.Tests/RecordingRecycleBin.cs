using VCRedistFix.Services;

namespace VCRedistFix.Tests;

/// <summary>
/// Records the paths it is given instead of touching the Windows recycle bin; paths in
/// failFor throw as a failed shell operation does.
/// </summary>
internal sealed class RecordingRecycleBin(params string[] failFor) : IJunkFileRecycleBin
{
    public List<string> Recycled { get; } = new();

    public void SendToRecycleBin(string filePath)
    {
        if (failFor.Contains(filePath))
        {
            throw new IOException("Windows 回收站操作失败，错误码 5");
        }

        Recycled.Add(filePath);
    }
}
