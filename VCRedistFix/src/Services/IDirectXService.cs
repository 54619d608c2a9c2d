using VCRedistFix.Models;

namespace VCRedistFix.Services;

/// <summary>
/// Detects the DirectX runtime files and rechecks them after a repair.
/// </summary>
public interface IDirectXService
{
    Task<List<DirectXComponent>> DetectInstalledComponentsAsync();

    Task<DirectXRepairResult> RepairAsync();
}
