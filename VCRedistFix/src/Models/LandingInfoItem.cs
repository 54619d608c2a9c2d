namespace VCRedistFix.Models;

/// <summary>
/// One numbered scope card on a repair module's landing page.
/// </summary>
public class LandingInfoItem
{
    public LandingInfoItem(string index, string title, string description)
    {
        Index = index;
        Title = title;
        Description = description;
    }

    public string Index { get; }

    public string Title { get; }

    public string Description { get; }
}
