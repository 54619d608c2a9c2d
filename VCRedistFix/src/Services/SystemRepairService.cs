/*
 * Diagnoses and repairs Visual C++ runtime, UCRT and protected system file problems by passing
 * work to the injected scanner, UCRT, detection and installation services and to DismHelper. A
 * scan collects DLL issues first and UCRT issues second into one list. ExecuteRepairAsync takes
 * one issue and routes it by category: to a Visual C++ 2022 install or repair for every
 * architecture the OS supports, to the UCRT repair, or to the system-file repair. Progress text
 * from the helpers gets a prefix naming its source before it reaches the caller's reporter.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using VCRedistFix.Models;
using VCRedistFix.Helpers;

namespace VCRedistFix.Services
{
    public class SystemRepairService : ISystemRepairService
    {
        /// <summary>
        /// The constructor stores these collaborators as given and does no null checks, so a null
        /// dependency fails only when a method that uses it runs.
        /// </summary>
        private readonly IDllScannerService _dllScanner;
        private readonly IUcrtService _ucrtService;
        private readonly IVCRedistInstallationService _vcRedistInstallationService;
        private readonly IVCRedistDetectionService _vcRedistDetectionService;

        public SystemRepairService(
            IDllScannerService dllScanner,
            IUcrtService ucrtService,
            IVCRedistInstallationService vcRedistInstallationService,
            IVCRedistDetectionService vcRedistDetectionService)
        {
            _dllScanner = dllScanner;
            _ucrtService = ucrtService;
            _vcRedistInstallationService = vcRedistInstallationService;
            _vcRedistDetectionService = vcRedistDetectionService;
        }

        /// <summary>
        /// The returned list holds DLL issues followed by UCRT issues. The cancellation token
        /// reaches only the DLL scan, because the UCRT check takes none.
        /// </summary>
        public async Task<List<SystemIssue>> ScanForIssuesAsync(
            IProgress<string>? progress = null,
            CancellationToken cancellationToken = default)
        {
            var issues = new List<SystemIssue>();
            Log.Information("Starting system issue scan");
            
            progress?.Report("Scanning for DLL issues...");
            // Each scanner message is wrapped, so "checking x" reaches the caller as "DLL:
            // checking x". When the caller passed no reporter, the wrapper drops the message.
            var dllIssues = await _dllScanner.DetectDllIssuesAsync(
                new Progress<string>(s => progress?.Report($"DLL: {s}")), 
                cancellationToken);
            issues.AddRange(dllIssues);
            
            progress?.Report("Checking Universal C Runtime...");
            var ucrtIssues = await _ucrtService.CheckUcrtStatusAsync();
            issues.AddRange(ucrtIssues);
            
            Log.Information("System scan completed with {Count} issues", issues.Count);
            return issues;
        }

        public async Task<(bool sfcSuccess, bool dismSuccess)> RepairSystemFilesAsync(
            IProgress<string>? progress = null,
            CancellationToken cancellationToken = default)
        {
            Log.Information("Starting system file repair");
            progress?.Report("Starting system file repair...");
            
            // Both flags from DismHelper pass through unchanged and the caller decides which one
            // counts. ExecuteRepairAsync looks only at sfcSuccess.
            return await DismHelper.RepairSystemFilesAsync(
                new Progress<string>(s => progress?.Report($"DISM: {s}")), 
                cancellationToken);
        }

        /// <summary>
        /// Wraps the single boolean from DismHelper.VerifySystemFilesAsync in an outcome. That
        /// boolean fills both CommandSucceeded and Verified, VerificationAttempted is always true,
        /// and only the verification message changes with the result.
        /// </summary>
        public async Task<RepairVerificationOutcome> VerifySystemFilesAsync(
            IProgress<string>? progress = null,
            CancellationToken cancellationToken = default)
        {
            progress?.Report("Verifying protected system files after repair...");

            var result = await DismHelper.VerifySystemFilesAsync(progress, cancellationToken);

            return new RepairVerificationOutcome
            {
                CommandSucceeded = result,
                VerificationAttempted = true,
                Verified = result,
                CommandMessage = "SFC /verifyonly executed after the repair command.",
                VerificationMessage = result
                    ? "SFC verification completed without reporting an integrity violation."
                    : "SFC could not confirm that protected system files are healthy."
            };
        }

        public async Task<bool> RepairUcrtAsync(
            IProgress<string>? progress = null,
            CancellationToken cancellationToken = default)
        {
            Log.Information("Starting UCRT repair");
            progress?.Report("Starting UCRT repair...");
            
            return await _ucrtService.RepairUcrtAsync(progress, cancellationToken);
        }

        public async Task<bool> ExecuteRepairAsync(
            SystemIssue issue,
            IProgress<string>? progress = null,
            CancellationToken cancellationToken = default)
        {
            Log.Information("Executing repair for issue: {Title}", issue.Title);
            progress?.Report($"Repairing: {issue.Title}");

            // The routing check runs before the category switch, so any issue it claims goes to
            // the Visual C++ installer whatever its category.
            if (RuntimeRepairRouting.UsesVcRedistInstaller(issue))
            {
                return await RepairVcRuntimeAsync(progress, cancellationToken);
            }

            switch (issue.Category)
            {
                case IssueCategory.DllMissing:
                case IssueCategory.DllCorrupt:
                    // For the DLL and system-file categories, dismSuccess is ignored and the
                    // repair counts as done only when sfcSuccess is true.
                    var dllResult = await RepairSystemFilesAsync(progress, cancellationToken);
                    return dllResult.sfcSuccess;

                case IssueCategory.UcrtMissing:
                case IssueCategory.UcrtOutdated:
                    return await RepairUcrtAsync(progress, cancellationToken);

                case IssueCategory.SystemFileCorrupt:
                    var sfcResult = await RepairSystemFilesAsync(progress, cancellationToken);
                    return sfcResult.sfcSuccess;

                // Any other category is reported as not repaired, and nothing runs.
                default:
                    return false;
            }
        }

        private async Task<bool> RepairVcRuntimeAsync(
            IProgress<string>? progress,
            CancellationToken cancellationToken)
        {
            // On a 64-bit OS both the x86 and x64 runtimes are handled; on a 32-bit OS only x86
            // is.
            var architectures = Environment.Is64BitOperatingSystem
                ? new[] { Architecture.X86, Architecture.X64 }
                : new[] { Architecture.X86 };

            var allSucceeded = true;
            foreach (var architecture in architectures)
            {
                var arch = architecture == Architecture.X64 ? "x64" : "x86";
                // When detection returns null, a new 2022 entry for this architecture with only
                // Year and Architecture set is used. Its IsInstalled then decides between install
                // and repair.
                var version = await _vcRedistDetectionService.DetectVersionAsync(2022, arch)
                    ?? new VCRedistVersion
                    {
                        Year = VCRedistYear.VC2022,
                        Architecture = architecture
                    };

                progress?.Report($"Repairing Visual C++ 2022 {arch} runtime...");
                var result = version.IsInstalled
                    ? await _vcRedistInstallationService.RepairAsync(version, progress, cancellationToken)
                    : await _vcRedistInstallationService.InstallAsync(version, progress, cancellationToken);

                // A failed architecture does not stop the loop. For example, if the x86 repair
                // succeeds and the x64 install fails, a warning is logged for X64 and the method
                // returns false.
                if (!result.Success)
                {
                    allSucceeded = false;
                    Log.Warning("VC++ runtime repair failed for {Architecture}: {Error}", architecture, result.ErrorMessage);
                }
            }

            return allSucceeded;
        }
    }
}
