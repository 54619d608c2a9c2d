/*
 * Gathers the outcome of a full system scan into one object. Each scanned area has an issue count,
 * a list of SystemIssue entries and, except junk files, a scan status with an optional message.
 * Junk-file results also have a summary and a snapshot object. Every property is settable, and
 * nothing here keeps counts, statuses and lists consistent with each other.
 */
using System.Collections.Generic;

namespace VCRedistFix.Models
{
    public class FullScanInsights
    {
        /// <summary>
        /// Counts are set on their own and are not derived from the lengths of the matching issue
        /// lists.
        /// </summary>
        public int ApplicationCrashCount { get; set; }

        public int SystemErrorCount { get; set; }

        public int RegistryIssueCount { get; set; }

        /// <summary>
        /// Junk files have no status/message pair; their availability and partial-scan details come
        /// from JunkFileSummary and JunkFileSnapshot instead.
        /// </summary>
        public int JunkFileCount { get; set; }

        public int NetworkIssueCount { get; set; }

        public int ErrorCodeCount { get; set; }

        public SystemInsightScanStatus ApplicationCrashScanStatus { get; set; }

        public string? ApplicationCrashScanStatusMessage { get; set; }

        public SystemInsightScanStatus SystemErrorScanStatus { get; set; }

        public string? SystemErrorScanStatusMessage { get; set; }

        public SystemInsightScanStatus RegistryScanStatus { get; set; }

        public string? RegistryScanStatusMessage { get; set; }

        public SystemInsightScanStatus NetworkScanStatus { get; set; }

        public string? NetworkScanStatusMessage { get; set; }

        public SystemInsightScanStatus ErrorCodeScanStatus { get; set; }

        public string? ErrorCodeScanStatusMessage { get; set; }

        /// <summary>
        /// Each issue list starts empty, so it is non-null unless a caller assigns null.
        /// </summary>
        public List<SystemIssue> ApplicationCrashIssues { get; set; } = new();

        public List<SystemIssue> SystemErrorIssues { get; set; } = new();

        public List<SystemIssue> RegistryIssues { get; set; } = new();

        public List<SystemIssue> JunkFileIssues { get; set; } = new();

        public List<SystemIssue> NetworkIssues { get; set; } = new();

        public List<SystemIssue> ErrorCodeIssues { get; set; } = new();

        /// <summary>
        /// Both junk-file objects stay null until assigned.
        /// </summary>
        public JunkFileScanSummary? JunkFileSummary { get; set; }

        public JunkFileScanSnapshot? JunkFileSnapshot { get; set; }
    }
}
