namespace VCRedistFix.Models;

/// <summary>
/// State of an installation task. Success is another name for Completed.
/// </summary>
public enum TaskStatus
{
    InProgress,
    Completed,
    Failed,
    Success = Completed
}
