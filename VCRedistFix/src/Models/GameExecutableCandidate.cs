/*
 * Represents one detected game executable that the user can pick, with an observable selection
 * flag for UI binding and read-only text built from its discovery source and window title.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace VCRedistFix.Models;

public sealed partial class GameExecutableCandidate : ObservableObject
{
    /// <summary>
    /// The toolkit's source generator turns this field into a public IsSelected property that
    /// raises change notifications.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;

    public int ProcessId { get; init; }

    public string ExecutablePath { get; init; } = "";

    public string DisplayName { get; init; } = "";

    public string WindowTitle { get; init; } = "";

    public GameExecutableDiscoverySource DiscoverySource { get; init; }

    public GameExecutableConfidence Confidence { get; init; }

    /// <summary>
    /// True for any Confidence other than the enum's default value.
    /// </summary>
    public bool RequiresConfirmation => Confidence != default;

    /// <summary>
    /// Steam and Epic sources are labelled as auto-identifiable; fullscreen windows and any other
    /// source are labelled as needing confirmation.
    /// </summary>
    public string DiscoverySourceDisplay => DiscoverySource switch
    {
        GameExecutableDiscoverySource.Steam => "来自 Steam 游戏库 · 可自动识别",
        GameExecutableDiscoverySource.Epic => "来自 Epic 游戏库 · 可自动识别",
        GameExecutableDiscoverySource.FullscreenWindow => "来自当前全屏窗口 · 需要确认",
        _ => "需要确认"
    };

    public string WindowTitleDisplay =>
        string.IsNullOrWhiteSpace(WindowTitle) ? "未提供窗口标题" : WindowTitle;

    /// <summary>
    /// For example, DisplayName "Game" and WindowTitle "Main" give "Game · Main"; a blank title
    /// gives just "Game".
    /// </summary>
    public string CandidateDescription
        => string.IsNullOrWhiteSpace(WindowTitle)
            ? DisplayName
            : $"{DisplayName} · {WindowTitle}";
}
