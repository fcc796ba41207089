using System;
using System.Windows;

namespace WorkshopSuite.Views
{
    public static class UiDialog
    {
        /// <summary>
        /// With an owner the box is parented to that window; the exception message follows the
        /// given text after a blank line.
        /// </summary>
        public static void ShowError(Window? owner, string message, Exception ex)
        {
            var text = $"{message}{Environment.NewLine}{Environment.NewLine}{ex.Message}";
            if (owner != null)
                MessageBox.Show(owner, text, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            else
                MessageBox.Show(text, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
