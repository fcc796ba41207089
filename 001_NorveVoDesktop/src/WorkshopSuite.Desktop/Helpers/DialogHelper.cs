/*
 * Shows a modal error message box, owned by the given window, with an OK button.
 */
using System.Windows;

namespace WorkshopSuite.Helpers
{
    public static class DialogHelper
    {
        public static void ShowError(Window owner, string message)
        {
            MessageBox.Show(owner, message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
