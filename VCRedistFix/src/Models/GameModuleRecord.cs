/*
 * Describes one scanned module: its name and path, flags for executable, readable and valid PE,
 * its machine text, its imports each tagged with an import kind, and an optional diagnostic.
 */
using System.Collections.Generic;

namespace VCRedistFix.Models;

public sealed class GameModuleImport
{
    public string DependencyName { get; init; } = "";

    public GameImportKind ImportKind { get; init; }
}

public sealed class GameModuleRecord
{
    public string ModuleName { get; init; } = "";

    public string ModulePath { get; init; } = "";

    public bool IsExecutable { get; init; }

    public bool IsReadable { get; init; }

    public bool IsValidPe { get; init; }

    public string Machine { get; init; } = "";

    public IReadOnlyList<GameModuleImport> Imports { get; init; } = [];

    public string? Diagnostic { get; init; }
}
