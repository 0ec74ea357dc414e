/*
 * Shows a modal HandyMessageBoxWindow and returns the chosen result, from any thread.
 */
using System.Windows;

namespace d_converter;

public static class HandyMessageBox
{
    public static MessageBoxResult Show(Window? owner, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult = MessageBoxResult.OK)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // Off the UI thread the call re-runs on the dispatcher and blocks until the box is closed.
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            return dispatcher.Invoke(() => Show(owner, messageBoxText, caption, button, icon, defaultResult));
        }

        var window = new HandyMessageBoxWindow(messageBoxText, caption, button, icon, defaultResult)
        {
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner
        };

        // Without an owner the box centers on the screen.
        if (owner is not null)
        {
            window.Owner = owner;
        }

        window.ShowDialog();
        return window.Result;
    }
}
