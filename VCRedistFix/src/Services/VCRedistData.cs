/*
 * Holds static lookup tables for Visual C++ redistributables, keyed by year or by year and
 * architecture string, plus two fixed folder helpers. The detection service reads ProductCodes
 * through its GetProductCode method and reads MinimumVersions when it builds each version entry.
 */
using System.Collections.Generic;

namespace VCRedistFix.Services
{
    public static class VCRedistData
    {
        /// <summary>
        /// Years before 2012 are keyed by plain "x86" or "x64". From 2012 on, the architecture
        /// carries a "_min" or "_add" suffix for the minimum and additional packages. 2012 and 2013
        /// have only x64 entries, so an x86 lookup for those years finds nothing.
        /// </summary>
        public static readonly Dictionary<(int, string), string> ProductCodes = new()
        {
            { (2005, "x86"), "{710f4c1c-cc18-4c49-8cbf-51240c89a1a2}" },
            { (2005, "x64"), "{ad8a2fa1-06e7-4b0d-927d-6e54b3d31028}" },
            { (2008, "x86"), "{9BE518E6-ECC6-35A9-88E4-87755C07200F}" },
            { (2008, "x64"), "{5FCE6D76-F5DC-37AB-B2B8-22AB8CEDB1D4}" },
            { (2010, "x86"), "{F0C3E5D1-1ADE-321E-8167-68EF0DE699A5}" },
            { (2010, "x64"), "{1D8E6291-B0D5-35EC-8441-6616F567A0F7}" },
            { (2012, "x64_min"), "{CF2BEA3C-26EA-32F8-AA9B-331F7E34BA97}" },
            { (2012, "x64_add"), "{37B8F9C7-03FB-3253-8781-2517C99D7C00}" },
            { (2013, "x64_min"), "{53CF6934-A98D-3D84-9146-FC4EDF3D5641}" },
            { (2013, "x64_add"), "{010792BA-551A-3AC0-A7EF-0FAB4156C382}" },
            { (2022, "x86_min"), "{922480B5-CAEB-4B1B-AAA4-9716EFDCE26B}" },
            { (2022, "x86_add"), "{C18FB403-1E88-43C8-AD8A-CED50F23DE8B}" },
            { (2022, "x64_min"), "{43B0D101-A022-48F4-9D04-BA404CEB1D53}" },
            { (2022, "x64_add"), "{86AB2CC9-08BD-4643-B0F9-F82D006D72FF}" },
            { (2026, "x86_min"), "{38F97F29-A722-46EE-B80B-0F36D0180E4C}" },
            { (2026, "x86_add"), "{EAA88CF0-4FBA-4C66-88FC-DCCDF436A3C1}" },
            { (2026, "x64_min"), "{5937353B-6E8B-4A29-806F-366A8748E276}" },
            { (2026, "x64_add"), "{7AB1994C-7537-46A5-84BE-A3E090AE982C}" },
        };

        /// <summary>
        /// A detected version at or above the year's entry counts as Installed, and one below it as
        /// UpdateAvailable. For example, 14.38.33135.0 against the 2022 entry of 14.40.33521.0
        /// gives UpdateAvailable. The detection service defaults years not listed here to 0.0.0.
        /// </summary>
        public static readonly Dictionary<int, System.Version> MinimumVersions = new()
        {
            { 2005, new System.Version(8, 0, 50727, 6229) },
            { 2008, new System.Version(9, 0, 30729, 7523) },
            { 2010, new System.Version(10, 0, 40219, 473) },
            { 2012, new System.Version(11, 0, 61135, 400) },
            { 2013, new System.Version(12, 0, 40664, 0) },
            { 2022, new System.Version(14, 40, 33521, 0) },
            { 2026, new System.Version(14, 50, 36231, 0) }
        };

        /// <summary>
        /// Paths are relative, and within a year they are the same for x86 and x64. 2022 and 2026
        /// share the same value.
        /// </summary>
        public static readonly Dictionary<(int, string), string> KeyDlls = new()
        {
            { (2005, "x86"), @"System32\msvcr80.dll" },
            { (2005, "x64"), @"System32\msvcr80.dll" },
            { (2008, "x86"), @"System32\msvcr90.dll" },
            { (2008, "x64"), @"System32\msvcr90.dll" },
            { (2010, "x86"), @"System32\msvcr100.dll" },
            { (2010, "x64"), @"System32\msvcr100.dll" },
            { (2012, "x86"), @"System32\msvcr110.dll" },
            { (2012, "x64"), @"System32\msvcr110.dll" },
            { (2013, "x86"), @"System32\msvcr120.dll" },
            { (2013, "x64"), @"System32\msvcr120.dll" },
            { (2022, "x86"), @"System32\msvcr140.dll" },
            { (2022, "x64"), @"System32\msvcr140.dll" },
            { (2026, "x86"), @"System32\msvcr140.dll" },
            { (2026, "x64"), @"System32\msvcr140.dll" },
        };

        /// <summary>
        /// Both helpers return fixed folders under C:\Windows and compare arch case-sensitively
        /// with "x64", so any other string, including "X64", takes the second branch. For the same
        /// argument the two methods return opposite folders.
        /// </summary>
        public static string GetSysWow64Path(string arch) => arch == "x64" ? @"C:\Windows\SysWOW64" : @"C:\Windows\System32";
        public static string GetSystem32Path(string arch) => arch == "x64" ? @"C:\Windows\System32" : @"C:\Windows\SysWOW64";
    }
}
