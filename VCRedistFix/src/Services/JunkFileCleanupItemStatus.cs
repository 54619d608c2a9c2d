/*
 * Three item outcomes with default values 0 to 2: Succeeded, Failed, Skipped.
 */
namespace VCRedistFix.Services;

public enum JunkFileCleanupItemStatus
{
    Succeeded,
    Failed,
    Skipped
}
