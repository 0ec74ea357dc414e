/*
 * Shows the custom themed message box with WPF MessageBox-style overloads. Every overload ends in
 * the owner-aware Show. That method moves the call onto the UI thread when needed, opens
 * HandyMessageBoxWindow modally and returns its Result.
 */
using System.Windows;

namespace d_Viewer
{
    public static class HandyMessageBox
    {
        public static MessageBoxResult Show(string messageBoxText)
        {
            return Show(null, messageBoxText, string.Empty, MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.OK);
        }

        public static MessageBoxResult Show(Window owner, string messageBoxText)
        {
            return Show(owner, messageBoxText, string.Empty, MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.OK);
        }

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult = MessageBoxResult.OK)
        {
            return Show(null, messageBoxText, caption, button, icon, defaultResult);
        }

        public static MessageBoxResult Show(Window? owner, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult = MessageBoxResult.OK)
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // Called from a background thread, the call is re-run synchronously through
            // Dispatcher.Invoke. The worker blocks until the dialog closes, then gets the same
            // result.
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                return dispatcher.Invoke(() => Show(owner, messageBoxText, caption, button, icon, defaultResult));
            }

            // With no owner the dialog is centered on the screen. Otherwise it is centered on the
            // owner and parented to it.
            var window = new HandyMessageBoxWindow(messageBoxText, caption, button, icon, defaultResult)
            {
                WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner
            };

            if (owner is not null)
            {
                window.Owner = owner;
            }

            window.ShowDialog();
            // Result rather than the ShowDialog return value carries the choice, because the
            // window always sets DialogResult to true.
            return window.Result;
        }
    }
}
