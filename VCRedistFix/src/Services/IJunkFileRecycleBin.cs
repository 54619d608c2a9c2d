namespace VCRedistFix.Services;

/// <summary>
/// Sends one file to the Recycle Bin; throws when it cannot.
/// </summary>
public interface IJunkFileRecycleBin
{
    void SendToRecycleBin(string filePath);
}
