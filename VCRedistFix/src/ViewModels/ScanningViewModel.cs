/*
 * Drives a four-stage scanning screen on timers alone: no checks run here, and the closing log
 * line says the real scan happens in the dashboard. StartScanAsync resets every bound property,
 * then awaits the VC++, .NET, DirectX and DLL stages in order. Each stage moves its own status and
 * text pair from Pending to Active to Completed while the shared percentage rises 25 points.
 * CompleteScan then forces every value into its finished state.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Serilog;

namespace VCRedistFix.ViewModels;

public partial class ScanningViewModel : ObservableObject
{
    /// <summary>
    /// The total time is split evenly across the four stages: 3000 / 4 = 750 ms per stage, which
    /// gives 750 / 50 = 15 ticks per stage.
    /// </summary>
    private const int PresentationDurationMilliseconds = 3000;
    private const int PresentationTickMilliseconds = 50;

    [ObservableProperty]
    private string _currentPhase = "准备开始扫描";

    [ObservableProperty]
    private int _progressPercent;

    [ObservableProperty]
    private string _progressText = "0%";

    [ObservableProperty]
    private string _timeText = "剩余 4 项";

    [ObservableProperty]
    private string _vcScanStatus = "Pending";

    [ObservableProperty]
    private string _vcScanProgressText = "等待开始";

    [ObservableProperty]
    private string _dotNetScanStatus = "Pending";

    [ObservableProperty]
    private string _dotNetScanProgressText = "等待开始";

    [ObservableProperty]
    private string _directXScanStatus = "Pending";

    [ObservableProperty]
    private string _directXScanProgressText = "等待开始";

    [ObservableProperty]
    private string _dllScanStatus = "Pending";

    [ObservableProperty]
    private string _dllScanProgressText = "等待开始";

    [ObservableProperty]
    private bool _isScanCompleted;

    [ObservableProperty]
    private bool _isRepairInProgress;

    public async Task StartScanAsync()
    {
        ResetState();

        await RunStageAsync(1, "正在检查 VC++ 运行库", "Vc");
        await RunStageAsync(2, "正在检查 .NET Framework", "DotNet");
        await RunStageAsync(3, "正在检查 DirectX 组件", "DirectX");
        await RunStageAsync(4, "正在扫描 DLL 与系统文件", "Dll");

        CompleteScan();
    }

    private void ResetState()
    {
        ProgressPercent = 0;
        ProgressText = "0%";
        CurrentPhase = "准备开始扫描";
        TimeText = "剩余 4 项";
        IsScanCompleted = false;

        VcScanStatus = "Pending";
        DotNetScanStatus = "Pending";
        DirectXScanStatus = "Pending";
        DllScanStatus = "Pending";

        VcScanProgressText = "等待开始";
        DotNetScanProgressText = "等待开始";
        DirectXScanProgressText = "等待开始";
        DllScanProgressText = "等待开始";
    }

    /// <summary>
    /// stageIndex runs from 1 to 4, and stageName must match a case in SetStageState, or only the
    /// shared phase and progress change.
    /// </summary>
    private async Task RunStageAsync(int stageIndex, string phase, string stageName)
    {
        CurrentPhase = phase;
        // The current stage counts as remaining, so stage 1 shows 4 and stage 4 shows 1.
        TimeText = $"剩余 {5 - stageIndex} 项";
        SetStageState(stageName, "Active", "正在检查");

        // This equals startProgress below; for example, stage 3 starts at (2 / 4) * 100 = 50.
        ProgressPercent = (int)Math.Round(((stageIndex - 1) / 4d) * 100);
        ProgressText = $"{ProgressPercent}%";

        const int stageDuration = PresentationDurationMilliseconds / 4;
        var stageTickCount = stageDuration / PresentationTickMilliseconds;
        var startProgress = (stageIndex - 1) * 25;
        var endProgress = stageIndex * 25;
        for (var tick = 1; tick <= stageTickCount; tick++)
        {
            await Task.Delay(PresentationTickMilliseconds);
            // Progress is interpolated linearly within the stage's 25-point band. For stage 2 at
            // tick 6 of 15: 25 + round(25 * 6 / 15) = 25 + 10 = 35.
            var interpolatedProgress = startProgress + (int)Math.Round((endProgress - startProgress) * (tick / (double)stageTickCount));
            // The clamp keeps any rounding inside the stage's band, so the bar never passes into
            // the next stage early.
            ProgressPercent = Math.Clamp(interpolatedProgress, startProgress, endProgress);
            ProgressText = $"{ProgressPercent}%";
        }

        SetStageState(stageName, "Completed", "检查完成");
        // The value snaps to the stage's end, for example 50 after stage 2, regardless of the last
        // tick.
        ProgressPercent = (int)Math.Round((stageIndex / 4d) * 100);
        ProgressText = $"{ProgressPercent}%";
    }

    private void SetStageState(string stageName, string status, string progressText)
    {
        switch (stageName)
        {
            case "Vc":
                VcScanStatus = status;
                VcScanProgressText = progressText;
                break;
            case "DotNet":
                DotNetScanStatus = status;
                DotNetScanProgressText = progressText;
                break;
            case "DirectX":
                DirectXScanStatus = status;
                DirectXScanProgressText = progressText;
                break;
            case "Dll":
                DllScanStatus = status;
                // Only the DLL stage replaces the Active caption with its own wording; its
                // Completed text still comes from the caller.
                DllScanProgressText = status == "Active" ? "正在扫描" : progressText;
                break;
        }
    }

    /// <summary>
    /// Reapplies Completed to every stage after all four have run. The DLL stage gets a different
    /// completion caption from the one RunStageAsync gave it.
    /// </summary>
    private void CompleteScan()
    {
        IsScanCompleted = true;
        CurrentPhase = "扫描完成";
        ProgressPercent = 100;
        ProgressText = "100%";
        TimeText = "结果已准备完成";

        VcScanStatus = "Completed";
        DotNetScanStatus = "Completed";
        DirectXScanStatus = "Completed";
        DllScanStatus = "Completed";

        VcScanProgressText = "检查完成";
        DotNetScanProgressText = "检查完成";
        DirectXScanProgressText = "检查完成";
        DllScanProgressText = "扫描完成";

        Log.Information("Scanning presentation completed; the real scan runs in the dashboard");
    }
}
