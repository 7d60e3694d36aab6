/*
 * Code-behind for the modal yes/no update prompt; each button sets DialogResult, which ShowDialog
 * returns to the caller.
 */
using System.Windows;
using System.Windows.Controls;

namespace cydetra.Update
{
    public partial class UpdatePromptWindow : Window
    {
        /// <summary>
        /// Null texts fall back to defaults, and the title fills both the window caption and the
        /// header text.
        /// </summary>
        public UpdatePromptWindow(string message, string title, string yesText, string noText)
        {
            InitializeComponent();
            Title = title ?? "Update";
            MessageTextBlock.Text = message ?? string.Empty;
            YesButton.Content = yesText ?? "Ja";
            NoButton.Content = noText ?? "Nein";
            Header.Text = title ?? "Update";
        }

        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
