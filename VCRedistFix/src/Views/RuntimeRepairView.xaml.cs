/*
 * Loads the runtime repair view, whose button starts the view model's repair command.
 */
#pragma warning disable IDE0060, CS8602
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using VCRedistFix.ViewModels;

namespace VCRedistFix.Views
{
    public partial class RuntimeRepairView : UserControl
    {
        public RuntimeRepairView()
        {
            InitializeComponent();
        }

        private void RepairButton_Click(object sender, RoutedEventArgs e)
        {
            // Runs only when bound to a RuntimeRepairViewModel that has issues and is not already
            // repairing.
            if (DataContext is RuntimeRepairViewModel vm && vm.HasIssues && !vm.IsRepairing)
            {
                vm.RepairCommand.Execute(null);
            }
        }
    }
}
