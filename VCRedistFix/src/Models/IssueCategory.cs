namespace VCRedistFix.Models;

/// <summary>
/// Category of a detected issue. MissingDll, CorruptDll and DirectXOld are other names for
/// DllMissing, DllCorrupt and DirectXOutdated.
/// </summary>
public enum IssueCategory
{
    Other,
    DllMissing,
    DllCorrupt,
    SystemFileCorrupt,
    VCRedistMissing,
    VCRedistOutdated,
    UcrtMissing,
    UcrtOutdated,
    DotNetMissing,
    DotNetOutdated,
    DotNetCorrupt,
    DotNetCoreMissing,
    DotNetUnavailable,
    DirectXMissing,
    DirectXOutdated,
    DirectXCorrupt,
    MissingComponent,
    CorruptedFile,
    MissingDll = DllMissing,
    CorruptDll = DllCorrupt,
    DirectXOld = DirectXOutdated
}
