namespace VCRedistFix.Services;

/// <summary>
/// Installs or enables the .NET Framework versions the app checks for.
/// </summary>
public interface IDotNetRepairService
{
    Task<DotNetRepairResult> RepairAsync(
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default);
}
