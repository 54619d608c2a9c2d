namespace VCRedistFix.Models;

/// <summary>
/// Classification of a junk file candidate; summary rows are sorted by this order.
/// </summary>
public enum JunkFileCategory
{
    RecommendedDeletion,
    RecommendedRetention,
    OptionalCleanup
}
