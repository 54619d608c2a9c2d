/*
 * Code-behind that initializes the tickets view model on load and runs its search command when
 * Enter is pressed in the search input.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VCRedistFix.ViewModels;

namespace VCRedistFix.Views;

public partial class SupportTicketsView : UserControl
{
    public SupportTicketsView()
    {
        InitializeComponent();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is SupportTicketsViewModel viewModel)
        {
            await viewModel.InitializeAsync();
        }
    }

    private async void OnTicketSearchInputPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || DataContext is not SupportTicketsViewModel viewModel)
        {
            return;
        }

        // Handling Enter in the preview phase keeps the input from also processing it.
        e.Handled = true;
        await viewModel.ApplyTicketSearchCommand.ExecuteAsync(null);
    }
}
