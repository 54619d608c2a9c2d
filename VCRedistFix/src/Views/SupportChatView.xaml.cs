/*
 * Code-behind for the chat view that binds to the SupportChatViewModel found in DataContext when
 * it loads. It subscribes to that model's message collection so each change scrolls the list to
 * its end, then initializes the model and scrolls once more. Enter without Shift runs the model's
 * send command.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VCRedistFix.ViewModels;

namespace VCRedistFix.Views;

public partial class SupportChatView : UserControl
{
    private SupportChatViewModel? _subscribedViewModel;

    public SupportChatView()
    {
        InitializeComponent();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is not SupportChatViewModel viewModel)
        {
            return;
        }

        // Loaded can fire more than once, so the handler is moved only when the model changes,
        // which avoids duplicate subscriptions.
        if (!ReferenceEquals(_subscribedViewModel, viewModel))
        {
            if (_subscribedViewModel is not null)
            {
                _subscribedViewModel.Messages.CollectionChanged -= OnMessagesChanged;
            }

            _subscribedViewModel = viewModel;
            _subscribedViewModel.Messages.CollectionChanged += OnMessagesChanged;
        }

        await viewModel.InitializeAsync();
        ScrollMessagesToEnd();
    }

    private void OnMessageInputKeyDown(object sender, KeyEventArgs e)
    {
        // Shift+Enter is left to the text box.
        if (e.Key != Key.Enter || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ||
            DataContext is not SupportChatViewModel viewModel || !viewModel.SendCommand.CanExecute(null))
        {
            return;
        }

        e.Handled = true;
        viewModel.SendCommand.Execute(null);
    }

    private void OnMessagesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Queued on the dispatcher so the scroll runs after the change notification returns.
        Dispatcher.BeginInvoke(new Action(ScrollMessagesToEnd));
    }

    private void ScrollMessagesToEnd()
    {
        MessagesScrollViewer.ScrollToEnd();
    }
}
