namespace VCRedistFix.Services;

internal sealed partial class PeModuleReader
{
    private static readonly char[] PathCharacters = ['\\', '/', ':'];

    /// <summary>
    /// A safe name is a bare file name: not blank, with no directory separator, drive or stream
    /// colon, "..", or character Windows forbids in file names.
    /// </summary>
    private static bool IsSafeDependencyName(string name)
    {
        return !string.IsNullOrWhiteSpace(name)
            && name.IndexOfAny(PathCharacters) < 0
            && !name.Contains("..", StringComparison.Ordinal)
            && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
    }
}
