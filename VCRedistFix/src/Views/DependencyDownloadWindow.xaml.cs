/*
 * Shows a circular progress overlay that follows an owner window's position, size and minimized
 * state. AttachToOwner has to be called first: it places the overlay and subscribes to the owner's
 * events, and closing the overlay removes those subscriptions. RunSimulationAsync moves Progress
 * from 0 to 100 over a randomly chosen 3 to 8 seconds and then closes the window. Each accepted
 * Progress change rebuilds the arc geometry and raises change notifications. The XAML binds to
 * those notifications because the window is its own DataContext.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace VCRedistFix.Views;

public partial class DependencyDownloadWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// With center 98 and radius 78, the arc stays within 20 to 176 on both axes of the path's
    /// coordinate space.
    /// </summary>
    private const double ArcRadius = 78;
    private const double ArcCenter = 98;
    private Window? _ownerWindow;
    private double _progress;

    public event PropertyChangedEventHandler? PropertyChanged;

    public double Progress
    {
        get => _progress;
        private set
        {
            // The value is clamped to 0–100, so 120 becomes 100. A change smaller than 0.01 is
            // dropped, which avoids rebuilding geometry and notifying on negligible ticks.
            var normalized = Math.Max(0, Math.Min(100, value));
            if (Math.Abs(_progress - normalized) < 0.01)
            {
                return;
            }

            _progress = normalized;
            ProgressArcData = CreateArcGeometry(normalized);
            OnPropertyChanged();
            // ProgressText is computed from Progress and has no setter, so its change has to be
            // raised here.
            OnPropertyChanged(nameof(ProgressText));
        }
    }

    /// <summary>
    /// Math.Round defaults to banker's rounding, so 12.5 shows as "12%" and 13.5 shows as "14%".
    /// </summary>
    public string ProgressText => $"{Math.Round(Progress)}%";

    public Geometry ProgressArcData
    {
        get => _progressArcData;
        private set
        {
            _progressArcData = value;
            OnPropertyChanged();
        }
    }

    private Geometry _progressArcData = Geometry.Empty;

    public DependencyDownloadWindow()
    {
        InitializeComponent();
        DataContext = this;
        // This sets the arc directly because _progress already starts at 0. Assigning Progress = 0
        // would be discarded by the 0.01 check.
        ProgressArcData = CreateArcGeometry(0);
    }

    /// <summary>
    /// After closing, the owner's event subscriptions are removed so the owner no longer references
    /// this window.
    /// </summary>
    public void AttachToOwner(Window owner)
    {
        _ownerWindow = owner;
        Owner = owner;
        UpdateOverlayBounds();

        owner.LocationChanged += OwnerWindowOnBoundsChanged;
        owner.SizeChanged += OwnerWindowOnBoundsChanged;
        owner.StateChanged += OwnerWindowOnStateChanged;
        Closed += DependencyDownloadWindow_Closed;
    }

    public async Task RunSimulationAsync()
    {
        // The upper bound of Next is exclusive, so the duration is 3000–8000 ms. For example, at
        // 2000 ms of 4000 ms, progress is 50.
        var durationMs = Random.Shared.Next(3000, 8001);
        var stopwatch = Stopwatch.StartNew();

        while (stopwatch.ElapsedMilliseconds < durationMs)
        {
            Progress = stopwatch.ElapsedMilliseconds / (double)durationMs * 100;
            await Task.Delay(55);
        }

        // The loop exits before elapsed time reaches the duration, so 100 is set explicitly and
        // shown for 180 ms before closing.
        Progress = 100;
        await Task.Delay(180);
        Close();
    }

    private void DependencyDownloadWindow_Closed(object? sender, EventArgs e)
    {
        // _ownerWindow is null when AttachToOwner was never called, or when this handler has
        // already run.
        if (_ownerWindow == null)
        {
            return;
        }

        _ownerWindow.LocationChanged -= OwnerWindowOnBoundsChanged;
        _ownerWindow.SizeChanged -= OwnerWindowOnBoundsChanged;
        _ownerWindow.StateChanged -= OwnerWindowOnStateChanged;
        _ownerWindow = null;
    }

    private void OwnerWindowOnBoundsChanged(object? sender, EventArgs e) => UpdateOverlayBounds();

    private void OwnerWindowOnStateChanged(object? sender, EventArgs e)
    {
        if (_ownerWindow == null)
        {
            return;
        }

        // Only minimizing is mirrored. Every other owner state, including Maximized, returns this
        // window to Normal, and the bounds are then copied again.
        WindowState = _ownerWindow.WindowState == WindowState.Minimized
            ? WindowState.Minimized
            : WindowState.Normal;
        UpdateOverlayBounds();
    }

    private void UpdateOverlayBounds()
    {
        if (_ownerWindow == null)
        {
            return;
        }

        Left = _ownerWindow.Left;
        Top = _ownerWindow.Top;
        // Takes the larger of the actual and requested sizes, since ActualWidth is 0 before layout;
        // a requested size that was never set (NaN) counts as 0.
        Width = Math.Max(_ownerWindow.ActualWidth, double.IsNaN(_ownerWindow.Width) ? 0 : _ownerWindow.Width);
        Height = Math.Max(_ownerWindow.ActualHeight, double.IsNaN(_ownerWindow.Height) ? 0 : _ownerWindow.Height);
    }

    private static Geometry CreateArcGeometry(double progress)
    {
        // A progress of 0 or below draws nothing.
        if (progress <= 0)
        {
            return Geometry.Empty;
        }

        var start = new Point(ArcCenter, ArcCenter - ArcRadius);
        // Progress maps to 0–359.99 degrees, shifted by -90 so that the arc starts at the top. A
        // full 360 would put the end on the start, and such an arc draws nothing. At 25% the end
        // is about (176, 98).
        var angle = ((progress / 100 * 359.99) - 90) * Math.PI / 180;
        var end = new Point(
            ArcCenter + (ArcRadius * Math.Cos(angle)),
            ArcCenter + (ArcRadius * Math.Sin(angle)));

        var figure = new PathFigure
        {
            StartPoint = start,
            IsClosed = false,
            IsFilled = false
        };

        figure.Segments.Add(new ArcSegment
        {
            Point = end,
            Size = new Size(ArcRadius, ArcRadius),
            SweepDirection = SweepDirection.Clockwise,
            IsLargeArc = progress >= 50
        });

        return new PathGeometry(new[] { figure });
    }

    /// <summary>
    /// CallerMemberName supplies the calling property's name when none is passed.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
