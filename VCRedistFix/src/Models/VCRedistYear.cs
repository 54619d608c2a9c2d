namespace VCRedistFix.Models;

/// <summary>
/// Visual C++ runtime release; each value is the year number.
/// </summary>
public enum VCRedistYear
{
    VC2005 = 2005,
    VC2008 = 2008,
    VC2010 = 2010,
    VC2012 = 2012,
    VC2013 = 2013,
    VC2022 = 2022,
    VC2026 = 2026
}
