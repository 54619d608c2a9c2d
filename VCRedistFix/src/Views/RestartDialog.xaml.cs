/*
 * A modal restart prompt: both buttons set RestartRequested and DialogResult to the same value,
 * true or false, then close the window, so the caller can read either.
 */
using System.Windows;

namespace VCRedistFix.Views
{
    public partial class RestartDialog : Window
    {
        /// <summary>
        /// Stays false unless the restart-now button is clicked.
        /// </summary>
        public bool RestartRequested { get; private set; }

        public RestartDialog()
        {
            InitializeComponent();
            RestartRequested = false;
        }

        private void RestartNow_Click(object sender, RoutedEventArgs e)
        {
            RestartRequested = true;
            DialogResult = true;
            Close();
        }

        private void RestartLater_Click(object sender, RoutedEventArgs e)
        {
            RestartRequested = false;
            DialogResult = false;
            Close();
        }
    }
}
