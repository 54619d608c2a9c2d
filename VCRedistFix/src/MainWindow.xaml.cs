using System.Windows;
using VCRedistFix.ViewModels;

namespace VCRedistFix;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shown only while the window is hidden to the tray; a click on it brings the window back.
    /// </summary>
    private readonly System.Windows.Forms.NotifyIcon _trayIcon;

    public MainWindow()
    {
        InitializeComponent();
        _trayIcon = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "DLLDoctor"
        };
        _trayIcon.Click += TrayIcon_Click;
    }

    /// <summary>
    /// ContentRendered fires once, after the window is first shown, so the saved AutoScanOnStartup
    /// setting starts the full scan only at startup.
    /// </summary>
    private async void MainWindow_ContentRendered(object? sender, EventArgs e)
    {
        if (DataContext is MainViewModel viewModel && viewModel.SettingsViewModel.AutoScanOnStartup)
        {
            await viewModel.RunScanCommand.ExecuteAsync(null);
        }
    }

    private void MainWindow_StateChanged(object? sender, EventArgs e)
    {
        if (WindowState == WindowState.Minimized &&
            DataContext is MainViewModel viewModel &&
            viewModel.SettingsViewModel.MinimizeToTray)
        {
            Hide();
            _trayIcon.Visible = true;
        }
    }

    private void TrayIcon_Click(object? sender, EventArgs e)
    {
        _trayIcon.Visible = false;
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    private void SupportChat_Click(object sender, RoutedEventArgs e)
    {
        (DataContext as MainViewModel)?.ShowSupportChat();
    }

    private void SupportTickets_Click(object sender, RoutedEventArgs e)
    {
        (DataContext as MainViewModel)?.ShowSupportTickets();
    }

    private void MainWindow_Closed(object? sender, EventArgs e)
    {
        _trayIcon.Dispose();
    }
}
