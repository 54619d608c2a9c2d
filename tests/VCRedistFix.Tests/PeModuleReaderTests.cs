using VCRedistFix.Models;
using VCRedistFix.Services;
using Xunit;

namespace VCRedistFix.Tests;

public class PeModuleReaderTests
{
    [Fact]
    public void Reads_machine_and_imports_of_a_real_assembly()
    {
        // An AnyCPU .NET assembly is a PE32 image that imports mscoree.dll.
        var ok = PeModuleReader.TryRead(typeof(PeModuleReader).Assembly.Location, out var data, out var failure);

        Assert.True(ok, failure);
        Assert.Equal(0x014C, data.Machine);
        Assert.Contains(data.Imports, import => import.DependencyName.Equals("mscoree.dll", StringComparison.OrdinalIgnoreCase)
            && import.ImportKind == GameImportKind.Import);
        Assert.Empty(data.Diagnostics);
    }

    [Fact]
    public void Rejects_a_file_that_is_not_PE()
    {
        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllText(path, new string('x', 200));

            Assert.False(PeModuleReader.TryRead(path, out _, out var failure));
            Assert.False(string.IsNullOrEmpty(failure));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
