namespace VCRedistFix.Models
{
    /// <summary>
    /// Represents the result of an installation operation
    /// </summary>
    public class InstallationResult
    {
        /// <summary>
        /// Gets or sets whether the operation was successful
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Gets or sets the result message
        /// </summary>
        public string Message { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the error message (if failed)
        /// </summary>
        public string? ErrorMessage { get; set; }

        /// <summary>
        /// Gets or sets the process exit code (if applicable)
        /// </summary>
        public int ExitCode { get; set; }

        /// <summary>
        /// Gets or sets the detailed log output
        /// </summary>
        public string? LogOutput { get; set; }

        /// <summary>
        /// Gets or sets the exception that occurred (if any)
        /// </summary>
        public Exception? Exception { get; set; }
    }
}
