/*
 * Installs and repairs Visual C++ redistributables from MSI packages stored under a resources
 * folder laid out by year, then architecture, then file name. Each operation runs the main package
 * through MsiHelper. For years at or above VC2012 it also runs the additional package when that
 * file exists, and combines both outcomes into one result. InstallAllMissingAsync runs
 * InstallAsync over a list and reports one mutable InstallationTask per version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using VCRedistFix.Models;
using VCRedistFix.Helpers;

namespace VCRedistFix.Services
{
    public class VCRedistInstallationService : IVCRedistInstallationService
    {
        private readonly string _resourcesPath;

        public VCRedistInstallationService(string resourcesPath)
        {
            _resourcesPath = resourcesPath;
        }
        
        /// <summary>
        /// The default root is Resources\vcredist under the application base directory. The 2022
        /// x64 minimum package, for example, is then looked for at
        /// &lt;base&gt;\Resources\vcredist\2022\x64\vc_runtimeMinimum_x64.msi.
        /// </summary>
        public VCRedistInstallationService() : this(
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "vcredist"))
        {
        }

        public async Task<InstallationResult> InstallAsync(
            VCRedistVersion version,
            IProgress<string>? progress = null,
            CancellationToken cancellationToken = default)
        {
            Log.Information("Installing VC++ {Year} {Architecture}", (int)version.Year, version.Architecture);
            
            var msiPath = GetMsiPath(version);
            // A missing main package fails the call before MsiHelper runs, and the additional
            // package is then not tried either.
            if (string.IsNullOrEmpty(msiPath) || !File.Exists(msiPath))
            {
                return new InstallationResult
                {
                    Success = false,
                    ErrorMessage = $"MSI package not found for VC++ {(int)version.Year}"
                };
            }

            progress?.Report($"Installing Visual C++ {(int)version.Year} {(version.Architecture == Architecture.X64 ? "x64" : "x86")}...");
            
            var result = await MsiHelper.InstallMsiAsync(msiPath, progress, cancellationToken);
            
            // The additional package is optional: when its file is absent, only the main result
            // counts. When it is present, Success is true only if both succeed, and the additional
            // package's error message is not merged here.
            if (version.Year >= VCRedistYear.VC2012)
            {
                var addPath = GetAdditionalMsiPath(version);
                if (!string.IsNullOrEmpty(addPath) && File.Exists(addPath))
                {
                    progress?.Report("Installing additional components...");
                    var addResult = await MsiHelper.InstallMsiAsync(addPath, progress, cancellationToken);
                    result.Success = result.Success && addResult.Success;
                }
            }
            
            return result;
        }

        public async Task<InstallationResult> RepairAsync(
            VCRedistVersion version,
            IProgress<string>? progress = null,
            CancellationToken cancellationToken = default)
        {
            Log.Information("Repairing VC++ {Year} {Architecture}", (int)version.Year, version.Architecture);
            
            var msiPath = GetMsiPath(version);
            if (string.IsNullOrEmpty(msiPath) || !File.Exists(msiPath))
            {
                return new InstallationResult
                {
                    Success = false,
                    ErrorMessage = $"MSI package not found for VC++ {(int)version.Year}"
                };
            }

            progress?.Report($"Repairing Visual C++ {(int)version.Year}...");
            
            var result = await MsiHelper.RepairMsiAsync(msiPath, progress, cancellationToken);
            
            if (version.Year >= VCRedistYear.VC2012)
            {
                var addPath = GetAdditionalMsiPath(version);
                if (!string.IsNullOrEmpty(addPath) && File.Exists(addPath))
                {
                    var addResult = await MsiHelper.RepairMsiAsync(addPath, progress, cancellationToken);
                    result.Success = result.Success && addResult.Success;
                    // Unlike InstallAsync, a failed additional repair appends its message to the
                    // main result's message after "; ".
                    if (!addResult.Success)
                    {
                        result.ErrorMessage += "; " + addResult.ErrorMessage;
                    }
                }
            }
            
            return result;
        }

        public async Task<InstallationResult> InstallAllMissingAsync(
            IEnumerable<VCRedistVersion> versions,
            IProgress<InstallationTask>? progress = null,
            CancellationToken cancellationToken = default)
        {
            var versionList = versions.ToList();
            var total = versionList.Count;
            var completed = 0;

            foreach (var version in versionList)
            {
                // Cancellation is checked here only before each version starts; the token is also
                // passed into InstallAsync.
                if (cancellationToken.IsCancellationRequested)
                {
                    return new InstallationResult { Success = false, ErrorMessage = "Installation cancelled" };
                }

                var task = new InstallationTask
                {
                    DisplayName = version.DisplayName,
                    Action = InstallationAction.Install,
                    Status = Models.TaskStatus.InProgress
                };
                // The same task object is reported twice: once as InProgress and once with its
                // final status. In between, step text from InstallAsync is written into its
                // CurrentStep.
                progress?.Report(task);

                var result = await InstallAsync(version, new Progress<string>(s => task.CurrentStep = s), cancellationToken);
                
                task.Status = result.Success ? Models.TaskStatus.Success : Models.TaskStatus.Failed;
                task.ProgressPercentage = 100;
                task.LogOutput = result.LogOutput;
                task.ErrorMessage = result.ErrorMessage;
                progress?.Report(task);

                completed++;
                // A failed version is logged, and the loop moves on to the next one.
                if (!result.Success)
                {
                    Log.Warning("Failed to install {Version}: {Error}", version.DisplayName, result.ErrorMessage);
                }
            }

            return new InstallationResult { Success = true };
        }

        private string? GetMsiPath(VCRedistVersion version)
        {
            var year = (int)version.Year;
            var arch = version.Architecture == Architecture.X64 ? "x64" : "x86";
            
            // GetMsiFileName maps the empty type to the minimum file name and ignores type for
            // 2005, 2008 and 2010, so both candidates and the final fallback are the same path.
            // That path is returned whether or not the file exists, and callers check for it.
            var candidatePaths = new[] 
            {
                Path.Combine(_resourcesPath, year.ToString(), arch, GetMsiFileName(year, arch, "min")),
                Path.Combine(_resourcesPath, year.ToString(), arch, GetMsiFileName(year, arch, ""))
            };
            
            foreach (var path in candidatePaths)
            {
                if (File.Exists(path))
                {
                    return path;
                }
            }
            
            return Path.Combine(_resourcesPath, year.ToString(), arch, GetMsiFileName(year, arch, "min"));
        }

        private string? GetAdditionalMsiPath(VCRedistVersion version)
        {
            // Years before 2012 have no additional package and return null.
            if (version.Year < VCRedistYear.VC2012) return null;
            
            var year = (int)version.Year;
            var arch = version.Architecture == Architecture.X64 ? "x64" : "x86";
            return Path.Combine(_resourcesPath, year.ToString(), arch, GetMsiFileName(year, arch, "add"));
        }

        /// <summary>
        /// 2005 uses vcredist.msi, and 2008 and 2010 use vc_red.msi, whatever the arch and type.
        /// Later years use vc_runtimeAdditional_{arch}.msi for "add" and
        /// vc_runtimeMinimum_{arch}.msi for anything else.
        /// </summary>
        private string GetMsiFileName(int year, string arch, string type) =>
            year switch
            {
                2005 => "vcredist.msi",
                2008 => "vc_red.msi",
                2010 => "vc_red.msi",
                _ => type == "min" ? $"vc_runtimeMinimum_{arch}.msi"
                    : type == "add" ? $"vc_runtimeAdditional_{arch}.msi"
                    : $"vc_runtimeMinimum_{arch}.msi"
            };
    }
}
