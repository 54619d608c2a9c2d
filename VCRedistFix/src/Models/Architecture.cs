namespace VCRedistFix.Models;

/// <summary>
/// Processor architecture of a runtime package.
/// </summary>
public enum Architecture
{
    X86,
    X64
}
