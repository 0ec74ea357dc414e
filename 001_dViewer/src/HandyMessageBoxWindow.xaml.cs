/*
 * Builds the themed dialog that HandyMessageBox shows. The constructor fills in the title, text
 * and icon, then adds one button per possible answer. Each button, Escape and the close button go
 * through CloseWithResult. That method records Result and ends the modal loop. Result starts at
 * the fallback answer for the button set, so a dialog closed any other way still returns a
 * sensible value.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace d_Viewer
{
    public partial class HandyMessageBoxWindow : Window
    {
        /// <summary>
        /// Kept so that Escape, the close button and the OK-only case in AddButton know which
        /// answer set is shown.
        /// </summary>
        private readonly MessageBoxButton _button;
        private readonly MessageBoxResult _defaultResult;

        public new MessageBoxResult Result { get; private set; }

        public HandyMessageBoxWindow(string messageBoxText, string? caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult)
        {
            InitializeComponent();

            _button = button;
            _defaultResult = defaultResult;
            // Preset so the caller still gets the fallback answer if the window closes without
            // CloseWithResult.
            Result = GetFallbackResult(button, defaultResult);

            // A blank caption uses the "Prompt" string resource, or an empty title if that
            // resource is missing.
            TitleTextBlock.Text = string.IsNullOrWhiteSpace(caption)
                ? GetResourceText("Prompt", string.Empty)
                : caption;
            MessageTextBlock.Text = messageBoxText;

            ConfigureIcon(icon);
            ConfigureButtons(button, defaultResult);
        }

        private void ConfigureIcon(MessageBoxImage icon)
        {
            // Error and Warning use fixed red and yellow backgrounds, and Warning switches to
            // black text so it stays readable. Question and Information use the MainBlueColor
            // resource, and FindResource throws if that resource is missing. None or any other
            // value hides the icon.
            switch (icon)
            {
                case MessageBoxImage.Error:
                    IconBorder.Background = new SolidColorBrush(Color.FromRgb(223, 43, 55));
                    IconTextBlock.Text = "!";
                    break;
                case MessageBoxImage.Warning:
                    IconBorder.Background = new SolidColorBrush(Color.FromRgb(253, 215, 20));
                    IconTextBlock.Foreground = Brushes.Black;
                    IconTextBlock.Text = "!";
                    break;
                case MessageBoxImage.Question:
                    IconBorder.Background = (Brush)FindResource("MainBlueColor");
                    IconTextBlock.Text = "?";
                    break;
                case MessageBoxImage.Information:
                    IconBorder.Background = (Brush)FindResource("MainBlueColor");
                    IconTextBlock.Text = "i";
                    break;
                default:
                    IconBorder.Visibility = Visibility.Collapsed;
                    break;
            }
        }

        private void ConfigureButtons(MessageBoxButton button, MessageBoxResult defaultResult)
        {
            // Buttons are added in this order, so the primary button is always added last. Any
            // unlisted value, including OK, shows a single OK button.
            switch (button)
            {
                case MessageBoxButton.OKCancel:
                    AddButton(GetResourceText("Cancel", "Cancel"), MessageBoxResult.Cancel, false, defaultResult);
                    AddButton(GetResourceText("OK", "OK"), MessageBoxResult.OK, true, defaultResult);
                    break;
                case MessageBoxButton.YesNo:
                    AddButton(GetResourceText("No", "No"), MessageBoxResult.No, false, defaultResult);
                    AddButton(GetResourceText("Yes", "Yes"), MessageBoxResult.Yes, true, defaultResult);
                    break;
                case MessageBoxButton.YesNoCancel:
                    AddButton(GetResourceText("Cancel", "Cancel"), MessageBoxResult.Cancel, false, defaultResult);
                    AddButton(GetResourceText("No", "No"), MessageBoxResult.No, false, defaultResult);
                    AddButton(GetResourceText("Yes", "Yes"), MessageBoxResult.Yes, true, defaultResult);
                    break;
                default:
                    AddButton(GetResourceText("OK", "OK"), MessageBoxResult.OK, true, defaultResult);
                    break;
            }
        }

        private void AddButton(string content, MessageBoxResult result, bool isPrimary, MessageBoxResult defaultResult)
        {
            // Each button is the dialog's default when its answer equals defaultResult. Cancel and
            // No act as cancel buttons, so in YesNoCancel both of them have IsCancel set.
            var button = new Button
            {
                Content = content,
                MinWidth = 82,
                MinHeight = 32,
                Margin = new Thickness(6, 0, 0, 0),
                Style = (Style)FindResource(isPrimary ? "MessageBoxOkButtonStyle" : "MessageBoxGrayButtonStyle"),
                IsDefault = result == defaultResult,
                IsCancel = result is MessageBoxResult.Cancel or MessageBoxResult.No
            };

            // In an OK-only dialog, the single button answers both Enter and Escape.
            if (_button is MessageBoxButton.OK && result is MessageBoxResult.OK)
            {
                button.IsDefault = true;
                button.IsCancel = true;
            }

            button.Click += (_, _) => CloseWithResult(result);
            ButtonsPanel.Children.Add(button);
        }

        private void CloseWithResult(MessageBoxResult result)
        {
            Result = result;
            // Setting DialogResult ends ShowDialog. It is always true here, and the real answer is
            // in Result.
            DialogResult = true;
            Close();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the user drag the borderless window by pressing anywhere on it.
            DragMove();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape)
            {
                return;
            }

            // Escape closes with the same answer as the close button, not a button's IsCancel
            // result. For example, YesNoCancel gives Cancel.
            CloseWithResult(GetFallbackResult(_button, _defaultResult));
            e.Handled = true;
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            CloseWithResult(GetFallbackResult(_button, _defaultResult));
        }

        /// <summary>
        /// Picks the answer used when the user dismisses the dialog without a button. YesNo has no
        /// cancel answer, so it follows defaultResult. A default of Yes gives Yes, and any other
        /// default gives No.
        /// </summary>
        private static MessageBoxResult GetFallbackResult(MessageBoxButton button, MessageBoxResult defaultResult)
        {
            return button switch
            {
                MessageBoxButton.OK => MessageBoxResult.OK,
                MessageBoxButton.OKCancel => MessageBoxResult.Cancel,
                MessageBoxButton.YesNo => defaultResult == MessageBoxResult.Yes ? MessageBoxResult.Yes : MessageBoxResult.No,
                MessageBoxButton.YesNoCancel => MessageBoxResult.Cancel,
                _ => MessageBoxResult.OK
            };
        }

        private static string GetResourceText(string key, string fallback)
        {
            // A resource that is missing or is not a string uses the fallback text.
            return System.Windows.Application.Current?.TryFindResource(key) as string ?? fallback;
        }
    }
}
