/*
 * Code-behind for a view whose repair button runs the view model's RepairCommand.
 */
using System.Windows;
using System.Windows.Controls;
using VCRedistFix.ViewModels;

namespace VCRedistFix.Views;

public partial class DllRepairView : UserControl
{
    public DllRepairView()
    {
        InitializeComponent();
    }

    private void RepairButton_Click(object sender, RoutedEventArgs e)
    {
        // The click does nothing unless there are issues and no repair is in progress.
        if (DataContext is DllRepairViewModel viewModel &&
            viewModel.HasIssues &&
            !viewModel.IsRepairing)
        {
            viewModel.RepairCommand.Execute(null);
        }
    }
}
