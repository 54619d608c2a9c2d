/*
 * Code-behind that only loads this view's XAML.
 */
using System.Windows.Controls;

namespace VCRedistFix.Views;

public partial class InstallationView : UserControl
{
    public InstallationView()
    {
        InitializeComponent();
    }
}
