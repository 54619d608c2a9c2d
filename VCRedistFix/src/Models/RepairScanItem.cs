namespace VCRedistFix.Models;

/// <summary>
/// One entry of a repair page's scan item list; Key identifies the scan it selects.
/// </summary>
public class RepairScanItem
{
    public RepairScanItem(string glyph, string key, string name, int count, bool isSelected, bool isOverview, bool isDisabled = false)
    {
        Glyph = glyph;
        Key = key;
        Name = name;
        Count = count;
        IsSelected = isSelected;
        IsOverview = isOverview;
        IsDisabled = isDisabled;
    }

    public string Glyph { get; }

    public string Key { get; }

    public string Name { get; }

    public int Count { get; }

    public bool IsSelected { get; }

    public bool IsOverview { get; }

    /// <summary>
    /// True while a scan runs and this item's stage has not been reached.
    /// </summary>
    public bool IsDisabled { get; }
}
