namespace VCRedistFix.Models;

/// <summary>
/// Whether a junk file candidate could be opened when it was scanned.
/// </summary>
public enum JunkFileAccessStatus
{
    Readable,
    Occupied,
    Inaccessible
}
