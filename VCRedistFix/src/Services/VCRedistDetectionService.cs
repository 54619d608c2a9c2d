/*
 * Works out, for each Visual C++ redistributable year and architecture, whether it is installed
 * and at what version. It does this by combining the file version of the runtime DLL with registry
 * uninstall data. DetectVersion does the work: it picks the DLL from System32 or the 32-bit system
 * folder, reads product codes and minimum versions from VCRedistData, chooses between the DLL and
 * registry versions, and sets Status against the minimum. The async methods wrap it in Task.Run,
 * and the full scan calls it for every year and for each architecture the OS supports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using Serilog;
using VCRedistFix.Models;
using VCRedistFix.Helpers;

namespace VCRedistFix.Services
{
    public class VCRedistDetectionService : IVCRedistDetectionService
    {
        private readonly string _system32Path;
        private readonly string _sysWow64Path;
        private readonly bool _is64Bit;

        public VCRedistDetectionService()
        {
            _is64Bit = Environment.Is64BitOperatingSystem;
            _system32Path = Environment.GetFolderPath(Environment.SpecialFolder.System);
            // On a 32-bit OS _sysWow64Path equals _system32Path, so x86 DLLs are read from
            // System32.
            _sysWow64Path = _is64Bit 
                ? Environment.GetFolderPath(Environment.SpecialFolder.SystemX86)
                : _system32Path;
        }

        public async Task<List<VCRedistVersion>> DetectInstalledVersionsAsync()
        {
            var versions = new List<VCRedistVersion>();
            Log.Information("[SCAN] Starting VC++ detection scan...");
            
            await Task.Run(() =>
            {
                // On a 64-bit OS the scan yields 14 entries (7 years by 2 architectures); on a
                // 32-bit OS it yields 7.
                int[] years = [2005, 2008, 2010, 2012, 2013, 2022, 2026];
                
                foreach (var year in years)
                {
                    Log.Debug("[SCAN] Checking VC++ {Year}...", year);
                    
                    foreach (var arch in new[] { "x86", "x64" })
                    {
                        if (arch == "x64" && !_is64Bit)
                        {
                            Log.Debug("[SCAN] Skipping {Year} {Arch} - not 64-bit OS", year, arch);
                            continue;
                        }
                        
                        // DetectVersion never returns null, so every year and
                        // architecture pair ends up in the list, including missing ones.
                        var version = DetectVersion(year, arch);
                        if (version != null)
                        {
                            versions.Add(version);
                            Log.Debug("[SCAN] Found VC++ {Year} {Arch}: IsInstalled={IsInstalled}, Version={Version}, Status={Status}", 
                                year, arch, version.IsInstalled, version.InstalledVersion, version.Status);
                        }
                    }
                }
            });
            
            Log.Information("[SCAN] Detected {Count} VC++ installations", versions.Count);
            return versions;
        }

        public async Task<VCRedistVersion?> DetectVersionAsync(int year, string architecture)
        {
            // Runs the blocking registry and file reads on the thread pool. DetectVersion returns
            // an entry on every path, so the result is not null even though the signature allows
            // it.
            return await Task.Run(() => DetectVersion(year, architecture));
        }

        public async Task<bool> IsInstalledAsync(int year, string architecture)
        {
            var version = await DetectVersionAsync(year, architecture);
            return version?.IsInstalled ?? false;
        }

        public async Task<System.Version?> GetInstalledVersionAsync(int year, string architecture)
        {
            var version = await DetectVersionAsync(year, architecture);
            return version?.InstalledVersion;
        }

        private VCRedistVersion? DetectVersion(int year, string architecture)
        {
            // Any architecture other than "x64", in any letter case, becomes x86, so "X64" maps to
            // x64 and "arm64" maps to x86. isX86On64Bit selects the 32-bit registry view for every
            // lookup below.
            var normalizedArch = architecture.ToLowerInvariant() == "x64" ? "x64" : "x86";
            var isX86On64Bit = normalizedArch == "x86" && _is64Bit;
            
            var version = new VCRedistVersion
            {
                Year = (VCRedistYear)year,
                Architecture = normalizedArch == "x64" ? Architecture.X64 : Architecture.X86,
                MinimumRequiredVersion = VCRedistData.MinimumVersions.GetValueOrDefault(year, new System.Version(0, 0, 0))
            };

            // x86 2012 and 2013 have no product code, so ProductCodeMinimum stays unset and
            // install date and location can only come from legacy uninstall evidence.
            var productCode = GetProductCode(year, normalizedArch, "min");
            if (!string.IsNullOrEmpty(productCode))
            {
                version.ProductCodeMinimum = productCode;
            }

            var dllPath = GetDllPath(year, normalizedArch);
            var dllVersion = TryGetDllVersion(dllPath);

            // Legacy uninstall evidence is looked up only for x86 2012 and 2013. When it is found,
            // its DisplayVersion replaces the product-code registry lookup entirely.
            var legacyEvidence = FindLegacyX86UninstallEvidence(year, normalizedArch, isX86On64Bit);
            var registryVersion = legacyEvidence?.DisplayVersion ?? DetectFromRegistry(year, normalizedArch, isX86On64Bit);

            System.Version? detectedVersion = null;
            
            var isLegacyYear = (year == 2012 || year == 2013);
            var isX86 = normalizedArch == "x86";
            
            // For x86 2012 and 2013 the DLL version wins whenever the file gives one, and the
            // registry is only a fallback. For other pairs the higher of the two is used: DLL
            // 14.40.33810.0 with registry 14.38.33135.0 gives 14.40.33810.0.
            if (isX86 && isLegacyYear)
            {
                detectedVersion = dllVersion ?? registryVersion;
                Log.Debug("[SCAN] VC++ {Year} {Arch}: DLL version={DllVer}, Registry fallback version={RegVer}, Using={UseVer}", 
                    year, normalizedArch, dllVersion, registryVersion, detectedVersion);
            }
            else if (dllVersion != null && registryVersion != null)
            {
                detectedVersion = dllVersion > registryVersion ? dllVersion : registryVersion;
                Log.Debug("[SCAN] VC++ {Year} {Arch}: DLL version={DllVer}, Registry version={RegVer}, Using={UseVer}", 
                    year, normalizedArch, dllVersion, registryVersion, detectedVersion);
            }
            else if (dllVersion != null)
            {
                detectedVersion = dllVersion;
                Log.Debug("[SCAN] VC++ {Year} {Arch}: DLL version={DllVer} (registry not found)", 
                    year, normalizedArch, dllVersion);
            }
            else if (registryVersion != null)
            {
                detectedVersion = registryVersion;
                Log.Debug("[SCAN] VC++ {Year} {Arch}: Registry version={RegVer} (DLL not found)", 
                    year, normalizedArch, registryVersion);
            }

            // 2022 and 2026 read the same vcruntime140.dll, so one file version feeds both. With
            // no 2026 registry value, a DLL at 14.40.33810.0 marks 2026 as UpdateAvailable against
            // 14.50.36231.0 rather than Missing.
            if (detectedVersion != null)
            {
                version.InstalledVersion = detectedVersion;
                version.Status = detectedVersion >= version.MinimumRequiredVersion
                    ? InstallationStatus.Installed
                    : InstallationStatus.UpdateAvailable;
            }
            else
            {
                // Missing is set only when neither the DLL nor the registry gave a version, and
                // InstalledVersion then stays unset.
                version.Status = InstallationStatus.Missing;
            }

            if (legacyEvidence != null)
            {
                version.InstallDate = legacyEvidence.InstallDate;
                version.InstallLocation = legacyEvidence.InstallLocation;
            }
            else if (!string.IsNullOrEmpty(version.ProductCodeMinimum))
            {
                version.InstallDate = RegistryHelper.GetInstallDate(version.ProductCodeMinimum, isX86On64Bit);
                version.InstallLocation = RegistryHelper.GetInstallLocation(version.ProductCodeMinimum, isX86On64Bit);
            }

            return version;
        }

        private static RegistryHelper.VCRedistUninstallEntry? FindLegacyX86UninstallEvidence(
            int year,
            string arch,
            bool useWowKey)
        {
            // Returns null for everything except x86 2012 and 2013. Otherwise it takes the entry
            // with the highest DisplayVersion, breaking ties with the later InstallDate, or
            // returns null when the registry has no entry.
            if (arch != "x86" || year is not (2012 or 2013))
            {
                return null;
            }

            return RegistryHelper.FindVCRedistUninstallEntries(year, useWowKey)
                .OrderByDescending(entry => entry.DisplayVersion)
                .ThenByDescending(entry => entry.InstallDate)
                .FirstOrDefault();
        }

        private System.Version? TryGetDllVersion(string dllPath)
        {
            // Any exception from the existence check or the version read is logged at debug level
            // and yields null, the same as a missing file.
            try
            {
                if (File.Exists(dllPath))
                {
                    var fileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(dllPath);
                    
                    // A FileVersion string that does not parse falls back to the numeric version
                    // parts, but only when the major part is above zero. Otherwise the DLL counts
                    // as having no version.
                    if (System.Version.TryParse(fileVersionInfo.FileVersion, out var parsedVersion))
                    {
                        return parsedVersion;
                    }
                    
                    if (fileVersionInfo.FileMajorPart > 0)
                    {
                        return new System.Version(
                            fileVersionInfo.FileMajorPart,
                            fileVersionInfo.FileMinorPart,
                            fileVersionInfo.FileBuildPart,
                            fileVersionInfo.FilePrivatePart);
                    }
                }
            }
            catch (System.Exception ex)
            {
                Log.Debug("[SCAN] Failed to get DLL version for {Path}: {Error}", dllPath, ex.Message);
            }
            return null;
        }

        private System.Version? DetectFromRegistry(int year, string arch, bool useWowKey)
        {
            // From 2012 on, the minimum package's registry version is tried first and the
            // additional package's second. For example, 2022 x64 reads the x64_min code and falls
            // back to x64_add only if that value is absent or does not parse. Earlier years have a
            // single code keyed by the plain architecture.
            if (year >= 2012)
            {
                var minCode = GetProductCode(year, arch, "min");
                var addCode = GetProductCode(year, arch, "add");
                
                if (!string.IsNullOrEmpty(minCode))
                {
                    var version = RegistryHelper.GetInstalledVersion(minCode, useWowKey);
                    if (System.Version.TryParse(version, out var parsed))
                        return parsed;
                }
                
                if (!string.IsNullOrEmpty(addCode))
                {
                    var version = RegistryHelper.GetInstalledVersion(addCode, useWowKey);
                    if (System.Version.TryParse(version, out var parsed))
                        return parsed;
                }
            }
            else
            {
                var productCode = GetProductCode(year, arch, "min");
                if (!string.IsNullOrEmpty(productCode))
                {
                    var version = RegistryHelper.GetInstalledVersion(productCode, useWowKey);
                    if (System.Version.TryParse(version, out var parsed))
                        return parsed;
                }
            }
            return null;
        }

        private string GetDllPath(int year, string architecture)
        {
            var normalizedArch = architecture.ToLowerInvariant() == "x64" ? "x64" : "x86";
            
            // Every year from 2015 on, and any year not listed, maps to vcruntime140.dll.
            var dllName = year switch
            {
                2005 => "msvcr80.dll",
                2008 => "msvcr90.dll",
                2010 => "msvcr100.dll",
                2012 => "msvcr110.dll",
                2013 => "msvcr120.dll",
                2015 => "vcruntime140.dll",
                2017 => "vcruntime140.dll",
                2019 => "vcruntime140.dll",
                2022 => "vcruntime140.dll",
                2026 => "vcruntime140.dll",
                _ => "vcruntime140.dll"
            };
            
            // x64 reads from System32 and x86 from the 32-bit system folder. For example, 2013 x86
            // on a 64-bit OS resolves to SysWOW64\msvcr120.dll.
            var systemDirectory = normalizedArch == "x64" ? _system32Path : _sysWow64Path;
            return Path.Combine(systemDirectory, dllName);
        }

        private string GetProductCode(int year, string arch, string type)
        {
            // Builds (year, arch) before 2012 and (year, "arch_type") from 2012 on, e.g. (2022,
            // "x64_min"). A missing key yields null, which callers check with IsNullOrEmpty.
            var key = year < 2012 ? (year, arch) : (year, $"{arch}_{type}");
            return VCRedistData.ProductCodes.GetValueOrDefault(key);
        }
    }
}
