/*
 * Code-behind that only loads the XAML for the scanning view.
 */
using System.Windows.Controls;
using VCRedistFix.ViewModels;

namespace VCRedistFix.Views;

public partial class ScanningView : UserControl
{
    public ScanningView()
    {
        InitializeComponent();
    }
}
