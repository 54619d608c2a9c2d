namespace VCRedistFix.Models
{
    /// <summary>
    /// Represents an installation task state
    /// </summary>
    public class InstallationTask
    {
        /// <summary>
        /// Gets or sets the unique task identifier
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();

        /// <summary>
        /// Gets or sets the task action type
        /// </summary>
        public InstallationAction Action { get; set; }

        /// <summary>
        /// Gets or sets the task display name
        /// </summary>
        public string DisplayName { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the current task status
        /// </summary>
        public TaskStatus Status { get; set; }

        /// <summary>
        /// Gets or sets the current step description
        /// </summary>
        public string? CurrentStep { get; set; }

        /// <summary>
        /// Gets or sets the progress percentage (0-100)
        /// </summary>
        public int ProgressPercentage { get; set; }

        /// <summary>
        /// Gets or sets the task log output
        /// </summary>
        public string? LogOutput { get; set; }

        /// <summary>
        /// Gets or sets the error message if the task failed
        /// </summary>
        public string? ErrorMessage { get; set; }

        /// <summary>
        /// Gets or sets the exception if the task failed
        /// </summary>
        public Exception? Exception { get; set; }

        /// <summary>
        /// Gets whether the task has completed successfully
        /// </summary>
        public bool IsCompleted => Status == TaskStatus.Completed;

        /// <summary>
        /// Gets whether the task has failed
        /// </summary>
        public bool IsFailed => Status == TaskStatus.Failed;

        /// <summary>
        /// Gets whether the task is currently in progress
        /// </summary>
        public bool IsInProgress => Status == TaskStatus.InProgress;
    }
}
