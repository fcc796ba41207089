/*
 * Shows a block of text, using the given title for both the window caption and its heading.
 * Closing is the window's only action.
 */
using System.Windows;

namespace WorkshopSuite.Views
{
    public partial class LegalTextWindow : Window
    {
        public LegalTextWindow(string title, string content)
        {
            InitializeComponent();
            Title = title;
            TitleText.Text = title;
            ContentText.Text = content;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
