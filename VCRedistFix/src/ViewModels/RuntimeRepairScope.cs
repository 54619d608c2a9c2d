/*
 * Four scope values; All is the default value 0, DotNet is 3.
 */
namespace VCRedistFix.ViewModels;

public enum RuntimeRepairScope
{
    All,
    DirectX,
    VCRedist,
    DotNet
}
