/*
 * Checks the system folder for the Visual C++ 2015-2022 runtime and Universal C Runtime files and
 * turns their absence into SystemIssue entries. It answers UCRT repair requests from the OS major
 * version alone, and neither method installs anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Serilog;
using VCRedistFix.Models;

namespace VCRedistFix.Services
{
    public class UcrtService : IUcrtService
    {
        /// <summary>
        /// Resolved once when the type is initialized and shared by every check.
        /// </summary>
        private static readonly string System32Path = Environment.GetFolderPath(Environment.SpecialFolder.System);

        public async Task<List<SystemIssue>> CheckUcrtStatusAsync()
        {
            var issues = new List<SystemIssue>();
            
            // The file checks run on the thread pool and write into the list captured here. The
            // await finishes before the list is returned, so the caller never sees it half filled.
            await Task.Run(() =>
            {
                var ucrtPath = Path.Combine(System32Path, "ucrtbase.dll");
                var vcruntimePath = Path.Combine(System32Path, "vcruntime140.dll");
                
                // A missing vcruntime140.dll is reported with the UcrtMissing category, so routing
                // by category handles it together with UCRT gaps.
                if (!File.Exists(vcruntimePath))
                {
                    issues.Add(new SystemIssue
                    {
                        Title = "VC++ Runtime Missing: vcruntime140.dll",
                        Description = "Visual C++ 2015-2022 Runtime is not installed",
                        Severity = IssueSeverity.Critical,
                        Category = IssueCategory.UcrtMissing,
                        AffectedComponent = "vcruntime140.dll",
                        SuggestedFix = "Install Visual C++ 2015-2022 Redistributable"
                    });
                }
                
                if (!File.Exists(ucrtPath))
                {
                    var osVersion = Environment.OSVersion.Version;
                    // A missing ucrtbase.dll is reported only when the OS major version is below
                    // 10. On Windows 10 and later its absence produces no issue.
                    if (osVersion.Major < 10)
                    {
                        issues.Add(new SystemIssue
                        {
                            Title = "UCRT Missing (Windows 8.1 or earlier)",
                            Description = "Universal C Runtime is missing. Install KB3118401 update.",
                            Severity = IssueSeverity.Critical,
                            Category = IssueCategory.UcrtMissing,
                            AffectedComponent = "ucrtbase.dll",
                            SuggestedFix = "Install KB3118401 update"
                        });
                    }
                }
            });
            
            return issues;
        }

        public async Task<bool> RepairUcrtAsync(
            IProgress<string>? progress = null,
            System.Threading.CancellationToken cancellationToken = default)
        {
            Log.Information("UCRT repair requested - requires KB3118401 or later");
            
            // Returns true on major version 10 or higher without touching the system. Below that
            // it reports that the update is needed and returns false. The token is not consulted.
            if (Environment.OSVersion.Version.Major >= 10)
            {
                progress?.Report("UCRT is built-in on Windows 10/11. No repair needed.");
                return true;
            }
            
            progress?.Report("UCRT repair requires installing KB3118401 update.");
            return false;
        }
    }
}
