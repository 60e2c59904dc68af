/*
 * Modal window that imitates MessageBox with one or two buttons. The constructor fills the title,
 * text, button labels and icon glyph from its arguments. The OK and cancel buttons, the close
 * handler and Escape each set Result from the chosen button set, then DialogResult, which ends
 * ShowDialog in AppMessage.
 */
using System.Windows;
using System.Windows.Input;

namespace YourApp.UI
{
    public partial class AppMessageBox : Window
    {
        /// <summary>
        /// Lets the click handlers map the same button to OK or Yes, Cancel or No.
        /// </summary>
        private MessageBoxButton _buttons;
        public MessageBoxResult Result { get; private set; } = MessageBoxResult.None;

        public AppMessageBox(string title, string message, MessageBoxButton buttons, MessageBoxImage icon)
        {
            InitializeComponent();

            _buttons = buttons;
            TitleText.Text = string.IsNullOrWhiteSpace(title) ? "Message" : title;
            MessageText.Text = message ?? string.Empty;

            ApplyButtons(buttons);
            ApplyIcon(icon);

            PreviewKeyDown += OnPreviewKeyDown;
        }

        /// <summary>
        /// Starts from a single visible OK button that Enter triggers, then the switch adjusts it.
        /// </summary>
        private void ApplyButtons(MessageBoxButton buttons)
        {
            BtnCancel.Visibility = Visibility.Collapsed;
            BtnOk.Content = "OK";
            BtnOk.IsDefault = true;
            BtnCancel.IsCancel = true;

            switch (buttons)
            {
                case MessageBoxButton.OK:
                    break;

                case MessageBoxButton.OKCancel:
                    BtnCancel.Visibility = Visibility.Visible;
                    BtnOk.Content = "OK";
                    BtnCancel.Content = "Cancel";
                    break;

                case MessageBoxButton.YesNo:
                    BtnCancel.Visibility = Visibility.Visible;
                    BtnOk.Content = "Yes";
                    BtnCancel.Content = "No";
                    break;

                // Gets the same two buttons as YesNo, so the buttons return only Yes or No, and
                // Cancel comes from Escape or CloseClick.
                case MessageBoxButton.YesNoCancel:
                    BtnCancel.Visibility = Visibility.Visible;
                    BtnOk.Content = "Yes";
                    BtnCancel.Content = "No";
                    break;
            }
        }

        private void ApplyIcon(MessageBoxImage icon)
        {
            // Error, Hand and Stop share one value and so share "×"; unmapped values such as None
            // show "i".
            string glyph = icon switch
            {
                MessageBoxImage.Error => "×",
                MessageBoxImage.Warning => "!",
                MessageBoxImage.Information => "i",
                MessageBoxImage.Question => "?",
                _ => "i"
            };

            IconText.Text = glyph;
        }

        private void OkClick(object sender, RoutedEventArgs e)
        {
            Result = _buttons switch
            {
                MessageBoxButton.YesNo => MessageBoxResult.Yes,
                MessageBoxButton.YesNoCancel => MessageBoxResult.Yes,
                _ => MessageBoxResult.OK
            };

            // Setting DialogResult on a window shown with ShowDialog ends its modal loop.
            DialogResult = true;
            Close();
        }

        private void CancelClick(object sender, RoutedEventArgs e)
        {
            Result = _buttons switch
            {
                MessageBoxButton.YesNo => MessageBoxResult.No,
                MessageBoxButton.YesNoCancel => MessageBoxResult.No,
                _ => MessageBoxResult.Cancel
            };

            DialogResult = false;
            Close();
        }

        private void CloseClick(object sender, RoutedEventArgs e)
        {
            // Gives Cancel whatever the button set, and Escape is routed here too.
            Result = MessageBoxResult.Cancel;
            DialogResult = false;
            Close();
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Handling Escape in the preview phase catches it before a focused control can, and
            // Handled stops it there.
            if (e.Key == Key.Escape)
            {
                CloseClick(this, new RoutedEventArgs());
                e.Handled = true;
            }
        }
    }
}
