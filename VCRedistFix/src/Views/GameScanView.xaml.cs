/*
 * Forwards the game scan view's events to a GameScanViewModel in its DataContext. The first Loaded
 * starts discovery of running games. The file dialog adds executables, clearing empties them, and
 * the list selection is passed to the view model.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Linq;
using VCRedistFix.ViewModels;

namespace VCRedistFix.Views;

public partial class GameScanView : UserControl
{
    /// <summary>
    /// Loaded can fire again when the control re-enters the visual tree, so this flag keeps
    /// discovery to one run. It is set only once the view model is present.
    /// </summary>
    private bool _initialDiscoveryStarted;

    public GameScanView()
    {
        InitializeComponent();
    }

    private async void GameScanView_Loaded(object sender, RoutedEventArgs e)
    {
        if (_initialDiscoveryStarted || DataContext is not GameScanViewModel viewModel)
        {
            return;
        }

        _initialDiscoveryStarted = true;
        await viewModel.DiscoverRunningGamesAsync();
    }

    private void SelectExecutable_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "游戏程序 (*.exe)|*.exe",
            CheckFileExists = true,
            Multiselect = true,
            Title = "选择一个或多个游戏主程序"
        };

        if (dialog.ShowDialog() == true &&
            DataContext is GameScanViewModel viewModel)
        {
            // The picked paths are appended, so repeated dialogs accumulate executables.
            viewModel.AppendSelectedExecutablePaths(dialog.FileNames);
        }
    }

    private void ClearExecutableSelection_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is GameScanViewModel viewModel)
        {
            viewModel.SetSelectedExecutablePaths(Array.Empty<string>());
        }
    }

    private void Candidates_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Changes are skipped while the view model is itself syncing the list selection, so its
        // own updates don't echo back.
        if (DataContext is GameScanViewModel viewModel && !viewModel.IsSynchronizingCandidateSelection)
        {
            viewModel.SetCandidateSelection(CandidatesListBox.SelectedItems.Cast<Models.GameExecutableCandidate>());
        }
    }
}
