/*
 * Code-behind that only loads the XAML for the settings view.
 */
using System.Windows.Controls;
using VCRedistFix.ViewModels;

namespace VCRedistFix.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
