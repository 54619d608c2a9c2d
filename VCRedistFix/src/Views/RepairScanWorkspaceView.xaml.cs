/*
 * Code-behind that only initializes the repair scan workspace view's XAML.
 */
using System.Windows.Controls;

namespace VCRedistFix.Views;

public partial class RepairScanWorkspaceView : UserControl
{
    public RepairScanWorkspaceView()
    {
        InitializeComponent();
    }
}
