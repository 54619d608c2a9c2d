/*
 * Tests the validator that checks a game path chosen by the user. It trims the path, rejects a
 * blank one, requires the .exe extension and an existing file, parses the PE header, and returns
 * the path with its folder. Each test instance works in its own temp folder, which is deleted on
 * Dispose.
 */
using VCRedistFix.Services;
using Xunit;

namespace VCRedistFix.Tests;

public sealed class GameExecutableValidatorTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets a fresh folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("dlldoctor-exe-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void Accepts_a_PE_exe_and_reports_its_folder()
    {
        var exe = Path.Combine(_folder, "Game.exe");
        // The test assembly is copied under an .exe name to get a real PE file.
        File.Copy(typeof(PeModuleReader).Assembly.Location, exe);

        // The padding checks that surrounding spaces are trimmed before any other check, since
        // NormalizedPath must equal the unpadded path.
        var result = GameExecutableValidator.Validate("  " + exe + " ");

        Assert.True(result.IsValid, result.ErrorMessage);
        Assert.Equal(exe, result.NormalizedPath);
        Assert.Equal(_folder, result.GameDirectory);
    }

    [Fact]
    public void Rejects_blank_paths_other_extensions_missing_files_and_non_PE_files()
    {
        var dll = Path.Combine(_folder, "Game.dll");
        // A real PE under a .dll name shows that the extension is rejected even when the content
        // is valid.
        File.Copy(typeof(PeModuleReader).Assembly.Location, dll);
        var notPe = Path.Combine(_folder, "Fake.exe");
        // An .exe that exists but holds 200 'x' characters has no MZ header, so it gets past the
        // extension and existence checks.
        File.WriteAllText(notPe, new string('x', 200));

        Assert.Equal("请先选择游戏主程序（.exe）。", GameExecutableValidator.Validate(" ").ErrorMessage);
        Assert.Equal("所选文件不是有效的游戏 .exe 文件。", GameExecutableValidator.Validate(dll).ErrorMessage);
        Assert.Equal("所选游戏文件不存在，请重新选择游戏主程序（.exe）。",
            GameExecutableValidator.Validate(Path.Combine(_folder, "Missing.exe")).ErrorMessage);

        var nonPe = GameExecutableValidator.Validate(notPe);
        Assert.False(nonPe.IsValid);
        // The header parser's message is returned as the error itself.
        Assert.Equal("缺少有效的 MZ 头或 e_lfanew。", nonPe.ErrorMessage);
    }
}
