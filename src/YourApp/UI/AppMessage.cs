/*
 * Shows the custom AppMessageBox as a modal dialog in place of MessageBox, with overloads that
 * default the title, buttons and icon. Without an explicit owner it picks one, so the box centers
 * over the active window or a visible main window, otherwise on the screen. Each overload returns
 * the box's Result.
 */
using System.Linq;
using System.Windows;

namespace YourApp.UI
{
    public static class AppMessage
    {
        public static MessageBoxResult Show(string message)
            => Show(GetOwner(), message, "Сообщение", MessageBoxButton.OK, MessageBoxImage.Information);

        public static MessageBoxResult Show(string message, string title)
            => Show(GetOwner(), message, title, MessageBoxButton.OK, MessageBoxImage.Information);

        public static MessageBoxResult Show(string message, string title, MessageBoxButton buttons, MessageBoxImage icon)
            => Show(GetOwner(), message, title, buttons, icon);

        public static MessageBoxResult Show(Window? owner, string message, string title = "Сообщение",
            MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.Information)
        {
            var box = new AppMessageBox(title, message, buttons, icon);

            if (owner != null)
            {
                box.Owner = owner;
                box.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                box.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            // Blocks until the box closes; Result stays None if the window closes without a button
            // or Escape.
            box.ShowDialog();
            return box.Result;
        }

        private static Window? GetOwner()
        {
            // The active window, such as an open modal dialog, owns the box; a hidden or never-shown
            // window can't be an owner.
            if (Application.Current?.Windows.Count > 0)
                return Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                    ?? (Application.Current.MainWindow is { IsVisible: true } main ? main : null);

            // Reached when no window is open or there is no Application, giving the main window or
            // null.
            return Application.Current?.MainWindow;
        }
    }
}
