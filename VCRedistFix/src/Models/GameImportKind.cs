namespace VCRedistFix.Models;

/// <summary>
/// Which PE import table a dependency was read from.
/// </summary>
public enum GameImportKind
{
    Import,
    DelayLoadImport
}
