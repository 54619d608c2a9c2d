/*
 * Code-behind for the repair module view; it only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;
using VCRedistFix.ViewModels;

namespace VCRedistFix.Views;

public partial class RepairModuleView : UserControl
{
    public RepairModuleView()
    {
        InitializeComponent();
    }
}
