/*
 * Reports which .NET Framework versions are present by asking an injected registry reader for the
 * 4.x Release state and the 3.5 Install state. It expands them into one entry per row of the
 * DotNetReleases table plus a leading 3.5 entry. A row counts as installed when the dictionary's
 * first detected 4.x version reaches that row's minimum. A read the reader cannot complete aborts
 * the scan and yields an unavailable result instead of a partial list. DetectVersionAsync and
 * IsInstalledAsync rerun the full detection and pick one entry, and the static registry readers at
 * the end back the default reader.
 */
using System.Security;
using System.Runtime.Versioning;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VCRedistFix.Helpers;
using VCRedistFix.Models;
using Serilog;

namespace VCRedistFix.Services;

/// <summary>
/// Service for detecting .NET Framework installation and version
/// </summary>
public class DotNetDetectionService : IDotNetDetectionService
{
    /// <summary>
    /// Supplies both registry reads; it is set once by the constructor and is never null
    /// afterwards.
    /// </summary>
    private readonly IDotNetRegistryReader _registryReader;

    // .NET Framework 4.x registry locations
    // HKLM\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full
    private static readonly Dictionary<int, (string ReleaseValue, Version MinVersion)> DotNetReleases = new()
    {
        // Key, Release Value, Version
        { 452, ("378389", new Version(4, 5, 2)) },
        { 460, ("379893", new Version(4, 6)) },
        { 461, ("394802", new Version(4, 6, 1)) },
        { 462, ("394806", new Version(4, 6, 2)) },
        { 470, ("460805", new Version(4, 7)) },
        { 471, ("461308", new Version(4, 7, 1)) },
        { 472, ("461808", new Version(4, 7, 2)) },
        { 480, ("483709", new Version(4, 8)) },
        { 481, ("528040", new Version(4, 8, 1)) },
    };

    /// <summary>
    /// Uses the Windows registry reader, which forwards to the static DetectDotNet4xVersions and
    /// ReadNet35InstallState of this class.
    /// </summary>
    public DotNetDetectionService() : this(new WindowsDotNetRegistryReader())
    {
    }

    public DotNetDetectionService(IDotNetRegistryReader registryReader)
    {
        // A null reader is rejected here so DetectAsync can call it without checks.
        _registryReader = registryReader ?? throw new ArgumentNullException(nameof(registryReader));
    }

    /// <summary>
    /// Detect .NET Framework installation asynchronously
    /// </summary>
    public async Task<DotNetDetectionResult> DetectAsync()
    {
        var versions = new List<DotNetVersion>();
        Log.Information("[SCAN] Starting .NET Framework detection scan...");

        try
        {
            // Both reader calls are blocking registry reads, so they run on a pool thread; an
            // exception thrown inside surfaces at this await and reaches the catch blocks below.
            await Task.Run(() =>
            {
                Log.Debug("[SCAN] Detecting .NET 4.x versions from registry...");
                // If this read or the 3.5 read is unavailable, the thrown exception abandons the
                // scan, and any 4.x entries already added are discarded because the method returns
                // before versions is used.
                var v4Versions = _registryReader.DetectDotNet4xVersions();
                if (!v4Versions.IsAvailable)
                    throw new DotNetDetectionUnavailableException(v4Versions.UnavailableReason!);

                var installedVersions = v4Versions.Value!;
                // With the default reader the dictionary holds at most one entry, keyed by the raw
                // Release number, so this is that entry's version, or null when the key or Release
                // value was absent; a null here marks every row not installed.
                var highestInstalledVersion = installedVersions.Values.FirstOrDefault();

                // Map registry values to actual .NET versions
                foreach (var (versionKey, versionInfo) in DotNetReleases)
                {
                    var (releaseValue, minVersion) = versionInfo;
                    // The dictionary is keyed by raw Release numbers such as 528040, never by
                    // these 452..481 keys, so in practice only the version comparison decides;
                    // e.g. a 4.7.2 install marks 4.5.2 through 4.7.2 installed and 4.8 not.
                    // The minor number comes from the entry's release value, not from its key.
                    var isInstalled = installedVersions.ContainsKey(versionKey) ||
                        (highestInstalledVersion != null && highestInstalledVersion >= minVersion);

                    // Every installed row gets the detected version as its InstalledVersion, not
                    // its own. For example, Release 528040 maps to 4.8.0, so rows 452 to 480 are
                    // installed with InstalledVersion 4.8.0, and row 481 is not, since 4.8.0 is
                    // below 4.8.1. Minor holds a two-digit code from GetMinorVersion, such as 60
                    // for row 460, whose release value is 379893.
                    var version = new DotNetVersion
                    {
                        Major = 4,
                        Minor = GetMinorVersion(int.Parse(releaseValue)),
                        Build = versionKey, // Use the table key as build for display
                        MinimumRequiredVersion = minVersion,
                        InstalledVersion = isInstalled ? highestInstalledVersion : null,
                        Status = isInstalled ? InstallationStatus.Installed : InstallationStatus.NotInstalled
                    };

                    versions.Add(version);
                    // The log line renders the two-digit Minor code, so row 472 appears as 4.72.
                    Log.Debug("[SCAN] .NET 4.{Minor}: IsInstalled={IsInstalled}, InstalledVersion={InstalledVersion}",
                        version.Minor, isInstalled, highestInstalledVersion);
                }

                // Check .NET 3.5 (WCF/WPF)
                Log.Debug("[SCAN] Checking .NET 3.5 installation status...");
                // The default reader reports a missing v3.5 key as not installed rather than
                // unavailable, so only an unreadable or unrecognised Install value ends the scan
                // here.
                var net35State = _registryReader.ReadNet35InstallState();
                if (!net35State.IsAvailable)
                    throw new DotNetDetectionUnavailableException(net35State.UnavailableReason!);

                var net35Installed = net35State.Value;
                Log.Debug("[SCAN] .NET 3.5 installed: {IsInstalled}", net35Installed);
                // Inserted at index 0 so the 3.5 entry precedes the 4.x rows; its version is fixed
                // at 3.5.0 rather than read from the registry.
                versions.Insert(0, new DotNetVersion
                {
                    Major = 3,
                    Minor = 5,
                    Build = 0,
                    MinimumRequiredVersion = new Version(3, 5, 0),
                    InstalledVersion = net35Installed ? new Version(3, 5, 0) : null,
                    Status = net35Installed ? InstallationStatus.Installed : InstallationStatus.NotInstalled
                });
            });
        }
        catch (DotNetDetectionUnavailableException ex)
        {
            // Only the unavailable reasons raised inside the task reach this branch, and their
            // text is passed through unchanged as the result's reason.
            Log.Warning(".NET Framework detection unavailable: {Reason}", ex.Message);
            return DotNetDetectionResult.Unavailable(ex.Message);
        }
        catch (Exception ex)
        {
            // Any other failure, including one from parsing or from the reader itself, is logged
            // with its stack but reported with a fixed generic message.
            Log.Error(ex, "Unexpected .NET Framework detection failure");
            return DotNetDetectionResult.Unavailable("读取 .NET Framework 安装状态时发生未预期错误。");
        }

        Log.Information("Detected {Count} .NET Framework versions", versions.Count(v => v.IsInstalled));
        return DotNetDetectionResult.Available(versions);
    }

    /// <summary>
    /// Detect specific .NET version installation
    /// </summary>
    public async Task<DotNetVersion?> DetectVersionAsync(int major, int minor)
    {
        // Runs the full detection on every call; nothing is cached between calls.
        var result = await DetectAsync();
        if (!result.IsAvailable)
            return null;

        var versions = result.Versions;

        if (major == 3 && minor == 5)
        {
            return versions.FirstOrDefault(v => v.Major == 3 && v.Minor == 5);
        }

        if (major == 4)
        {
            // Maps a minor number to the table key of its first release, so (4, 8) yields row 480
            // with minimum 4.8, never 481, and (4, 5) yields 452; any minor other than 5 to 8
            // gives 0 and falls through to null.
            int targetKey = minor switch
            {
                5 => 452,
                6 => 460,  // Original 4.6 release version
                7 => 470,
                8 => 480,  // Original 4.8 release version (4.8.1 = 481)
                _ => 0
            };

            if (targetKey > 0)
            {
                // Build holds the table key set in DetectAsync, which is what lets this lookup
                // match a single row.
                return versions.FirstOrDefault(v => v.Major == 4 && v.Build == targetKey);
            }
        }

        // Majors other than 3 and 4, and major 3 with a minor other than 5, end here.
        return null;
    }

    /// <summary>
    /// Check if a specific .NET version is installed
    /// </summary>
    public async Task<bool> IsInstalledAsync(int major, int minor)
    {
        var version = await DetectVersionAsync(major, minor);
        // An unavailable detection or an unmapped version both give null here, and so both read as
        // not installed.
        return version?.IsInstalled ?? false;
    }

    /// <summary>
    /// A missing key or missing Release value yields an available empty dictionary, which
    /// DetectAsync treats as nothing installed. Only a Release of a non-integer type or a failed
    /// registry access gives an unavailable result.
    /// </summary>
    internal static RegistryReadResult<Dictionary<int, Version>> DetectDotNet4xVersions()
    {
        var versions = new Dictionary<int, Version>();

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full");
            if (key != null)
            {
                var releaseObj = key.GetValue("Release");
                // A REG_DWORD Release reads back as a boxed int; any other stored type is refused
                // rather than guessed at.
                if (releaseObj != null && releaseObj is not int)
                {
                    return RegistryReadResult<Dictionary<int, Version>>.Unavailable(
                        ".NET Framework 4.x 注册表的 Release 值类型无法识别。");
                }

                var releaseNumber = releaseObj is int registryRelease ? registryRelease : 0;
                Log.Debug("Found .NET Release value: {Release}", releaseNumber);

                if (releaseNumber > 0)
                {
                    // Determine version from release number
                    var version = GetVersionFromRelease(releaseNumber);

                    if (version != null)
                    {
                        versions[releaseNumber] = version;
                        Log.Information("Detected .NET 4.x: {Version} (Release={Release})", version, releaseNumber);
                    }
                    else
                    {
                        // Release number present but doesn't match known version range
                        version = GetVersionFromReleaseUnknown(releaseNumber);
                        if (version != null)
                        {
                            versions[releaseNumber] = version;
                            Log.Information("Detected .NET 4.x (unknown release): {Version} (Release={Release})", version, releaseNumber);
                        }
                        else
                        {
                            Log.Warning("Could not map .NET Release {Release} to version", releaseNumber);
                        }
                    }
                }
                else
                {
                    Log.Warning(".NET Release value is 0 or not found");
                }
            }
            else
            {
                // A missing v4 Full key is not an error: the scan continues with no 4.x version
                // installed.
                Log.Warning("Could not open .NET 4.x registry key");
            }
        }
        catch (UnauthorizedAccessException)
        {
            // Access and policy denials get distinct reasons so the caller can show why detection
            // was unavailable.
            return RegistryReadResult<Dictionary<int, Version>>.Unavailable(
                "读取 .NET Framework 4.x 注册表时访问被拒绝。");
        }
        catch (SecurityException)
        {
            return RegistryReadResult<Dictionary<int, Version>>.Unavailable(
                "读取 .NET Framework 4.x 注册表受到安全策略限制。");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to detect .NET 4.x versions");
            return RegistryReadResult<Dictionary<int, Version>>.Unavailable(
                "读取 .NET Framework 4.x 注册表时发生错误。");
        }

        return RegistryReadResult<Dictionary<int, Version>>.Available(versions);
    }

    /// <summary>
    /// Try to determine version from unknown exact release number
    /// </summary>
    private static Version? GetVersionFromReleaseUnknown(int release)
    {
        // For unknown specific release values, determine version from release number ranges
        if (release > 528040)
        {
            return new Version(4, 8, 1); // Unknown exact value, but is > 528040
        }
        if (release > 483709)
        {
            return new Version(4, 8, 0); // Unknown exact value, but is > 483709
        }
        if (release > 461808)
        {
            return new Version(4, 7, 2);
        }
        if (release > 461308)
        {
            return new Version(4, 7, 1);
        }
        if (release > 460805)
        {
            return new Version(4, 7, 0);
        }
        if (release > 394806)
        {
            return new Version(4, 6, 2);
        }
        if (release > 394802)
        {
            return new Version(4, 6, 1);
        }
        if (release > 379893)
        {
            return new Version(4, 6, 0);
        }
        if (release > 378389)
        {
            return new Version(4, 5, 2);
        }

        return null;
    }

    /// <summary>
    /// Get .NET version from release number
    /// </summary>
    private static Version? GetVersionFromRelease(int release)
    {
        // Use >= comparisons to handle unknown future release numbers correctly. Each bound is
        // the lowest Release value that version writes on any Windows release.
        if (release >= 533320)
        {
            return new Version(4, 8, 1);
        }
        // Checks run from the highest bound down and the first bound met wins, so Release 528040
        // stops here as 4.8.0 because it is below 533320.
        if (release >= 528040)
        {
            return new Version(4, 8, 0);
        }
        if (release >= 461808)
        {
            return new Version(4, 7, 2);
        }
        if (release >= 461308)
        {
            return new Version(4, 7, 1);
        }
        if (release >= 460798)
        {
            return new Version(4, 7, 0);
        }
        if (release >= 394802)
        {
            return new Version(4, 6, 2);
        }
        if (release >= 394254)
        {
            return new Version(4, 6, 1);
        }
        if (release >= 393295)
        {
            return new Version(4, 6, 0);
        }
        if (release >= 379893)
        {
            return new Version(4, 5, 2);
        }
        if (release >= 378675)
        {
            return new Version(4, 5, 1);
        }
        if (release >= 378389)
        {
            return new Version(4, 5, 0);
        }

        // Values below 378389, including 0, give null.
        return null;
    }

    /// <summary>
    /// Get minor version number from release
    /// </summary>
    private int GetMinorVersion(int release)
    {
        // Use >= comparisons for robustness against unknown release numbers.
        if (release >= 528040) return 81; // 4.8.1
        if (release >= 483709) return 80; // 4.8.0
        if (release >= 461808) return 72; // 4.7.2
        if (release >= 461308) return 71; // 4.7.1
        if (release >= 460805) return 70; // 4.7.0
        if (release >= 394806) return 62; // 4.6.2
        if (release >= 394802) return 61; // 4.6.1
        if (release >= 379893) return 60; // 4.6
        if (release >= 378389) return 52; // 4.5.2
        // Values below 378389 give 0. DetectAsync passes only the table's own release values, so
        // each row gets its matching code, e.g. 461808 gives 72.
        return 0;
    }

    /// <summary>
    /// A missing v3.5 key reads as not installed, and an Install value of 1 or 0 decides the
    /// answer. Anything else, including an absent value or a string, leaves the state unknown.
    /// </summary>
    internal static RegistryReadResult<bool> ReadNet35InstallState()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v3.5");
            if (key == null)
            {
                return RegistryReadResult<bool>.Available(false);
            }

            // The constant patterns match only a boxed int, so an Install value stored as the
            // string "1" falls to the discard arm.
            return key.GetValue("Install") switch
            {
                1 => RegistryReadResult<bool>.Available(true),
                0 => RegistryReadResult<bool>.Available(false),
                null => RegistryReadResult<bool>.Unavailable(
                    ".NET Framework 3.5 注册表缺少 Install 值，无法确认安装状态。"),
                _ => RegistryReadResult<bool>.Unavailable(
                    ".NET Framework 3.5 注册表的 Install 值类型或内容无法识别。")
            };
        }
        catch (UnauthorizedAccessException)
        {
            return RegistryReadResult<bool>.Unavailable(
                "读取 .NET Framework 3.5 注册表时访问被拒绝。");
        }
        catch (SecurityException)
        {
            return RegistryReadResult<bool>.Unavailable(
                "读取 .NET Framework 3.5 注册表受到安全策略限制。");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to detect .NET Framework 3.5");
            return RegistryReadResult<bool>.Unavailable(
                "读取 .NET Framework 3.5 注册表时发生错误。");
        }
    }

    /// <summary>
    /// Carries an unavailable reason out of the background task in DetectAsync; because it is
    /// private, only this class throws it, so its catch sees only those reasons.
    /// </summary>
    private sealed class DotNetDetectionUnavailableException : Exception
    {
        public DotNetDetectionUnavailableException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Pairs a registry value with whether it could be read at all, so a definite "not installed"
    /// can be told apart from "could not check".
    /// </summary>
    public sealed class RegistryReadResult<T>
    {
        private RegistryReadResult(T value, bool isAvailable, string? unavailableReason)
        {
            Value = value;
            IsAvailable = isAvailable;
            UnavailableReason = unavailableReason;
        }

        /// <summary>
        /// Holds default(T) when unavailable, e.g. null for the dictionary, so callers check
        /// IsAvailable first, as DetectAsync does.
        /// </summary>
        public T Value { get; }

        public bool IsAvailable { get; }

        public string? UnavailableReason { get; }

        public static RegistryReadResult<T> Available(T value)
            => new(value, true, null);

        /// <summary>
        /// The null-forgiving default lets reference types carry null here without needing a
        /// nullable T.
        /// </summary>
        public static RegistryReadResult<T> Unavailable(string reason)
            => new(default!, false, reason);
    }
}
