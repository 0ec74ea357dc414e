/*
 * Code-behind for a borderless settings window whose DataContext is a SettingsDialogViewModel.
 * Left clicks on empty areas drag the window, but clicks inside buttons, text boxes, lists,
 * sliders, password boxes or scroll bars are left to those controls. Shortcut text boxes capture
 * key presses. Each box's Tag names the view-model property to fill, and the pressed key plus the
 * held modifiers become a ShortcutBinding. A binding that another action already uses is rejected
 * with a warning. Every way of closing passes through OnClosing, which offers to save uncommitted
 * changes and then calls DiscardPreview.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace d_Viewer
{
    public partial class SettingsDialog : Window
    {
        public SettingsDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Chains to the parameterless constructor so the XAML is loaded before DataContext is set;
        /// a null view model throws instead of leaving the window unbound.
        /// </summary>
        public SettingsDialog(SettingsDialogViewModel viewModel) : this()
        {
            DataContext = viewModel ?? throw new System.ArgumentNullException(nameof(viewModel));
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, hence the ButtonState check; walking
            // up from OriginalSource means a click on text inside a button still counts as the
            // button.
            if (e.ButtonState == MouseButtonState.Pressed && !IsFromInteractiveElement(e.OriginalSource as DependencyObject))
            {
                DragMove();
            }
        }

        /// <summary>
        /// Returns true as soon as source or any ancestor is one of the listed control types, and
        /// false once the walk passes the root.
        /// </summary>
        private static bool IsFromInteractiveElement(DependencyObject? source)
        {
            while (source != null)
            {
                if (source is ButtonBase || source is TextBoxBase || source is Selector || source is Slider ||
                    source is PasswordBox || source is ScrollBar)
                {
                    return true;
                }

                source = GetParent(source);
            }

            return false;
        }

        /// <summary>
        /// Prefers the logical parent, so content elements that are not visuals can still be
        /// walked; otherwise uses the visual parent.
        /// </summary>
        private static DependencyObject? GetParent(DependencyObject source)
        {
            if (source is FrameworkElement element && element.Parent != null)
            {
                return element.Parent;
            }

            if (source is FrameworkContentElement contentElement && contentElement.Parent != null)
            {
                return contentElement.Parent;
            }

            return System.Windows.Media.VisualTreeHelper.GetParent(source);
        }

        private void DialogContent_Close(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ExitBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// The prompt appears only when the view model is not committed and reports unsaved
        /// changes. Yes applies the settings before DiscardPreview runs, and No skips the apply.
        /// The close itself is not cancelled here.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (DataContext is SettingsDialogViewModel viewModel)
            {
                if (!viewModel.IsCommitted && viewModel.HasUnsavedChanges)
                {
                    var result = HandyMessageBox.Show(
                        this,
                        GetResourceText("UnsavedSettingsMessage", "设置已修改，是否保存？"),
                        GetResourceText("Prompt", "Prompt"),
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question,
                        MessageBoxResult.No);

                    if (result == MessageBoxResult.Yes)
                    {
                        viewModel.ApplyToMain();
                    }
                }

                viewModel.DiscardPreview();
            }

            base.OnClosing(e);
        }

        /// <summary>
        /// Application.Current can be null and TryFindResource returns null for a missing key, so
        /// either case, or a non-string resource, yields the fallback.
        /// </summary>
        private static string GetResourceText(string key, string fallback)
        {
            return Application.Current?.TryFindResource(key) as string ?? fallback;
        }

        private void ShortcutTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var key = ShortcutBinding.GetActualKey(e);

            // 纯修饰键只表示正在组合快捷键，不作为完整快捷键保存。
            if (key == Key.LeftCtrl || key == Key.RightCtrl ||
                key == Key.LeftAlt || key == Key.RightAlt ||
                key == Key.LeftShift || key == Key.RightShift ||
                key == Key.LWin || key == Key.RWin)
            {
                return;
            }

            // Keys rejected here, like lone modifiers above, return without setting Handled, so
            // the event keeps routing.
            if (!MainWindowViewModel.IsAssignableShortcutKey(key))
            {
                return;
            }

            // The TextBox Tag carries the name of the view-model property this box edits and
            // selects the switch case below.
            if (DataContext is not SettingsDialogViewModel viewModel ||
                sender is not TextBox textBox ||
                textBox.Tag is not string propertyName)
            {
                return;
            }

            // Keyboard.Modifiers is read at key-down time. Pressing Ctrl then S first hits the
            // early return for LeftCtrl, then builds a binding of S with Control.
            var binding = new ShortcutBinding(key, Keyboard.Modifiers);
            // A non-null result is the resource key of the action that already owns this binding;
            // the new binding is then not stored and the key is swallowed.
            var conflictActionResourceKey = viewModel.TryGetShortcutConflictActionResourceKey(propertyName, binding);
            if (conflictActionResourceKey != null)
            {
                // Unlike GetResourceText, FindResource throws on a missing key; the format string
                // receives the shortcut text as {0} and the action name as {1}.
                var actionName = (string)Application.Current.FindResource(conflictActionResourceKey);
                var message = string.Format(
                    (string)Application.Current.FindResource("ShortcutConflictMessage"),
                    ShortcutBinding.FormatText(binding),
                    actionName);
                var title = (string)Application.Current.FindResource("ShortcutConflictTitle");

                HandyMessageBox.Show(
                    this,
                    message,
                    title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning,
                    MessageBoxResult.OK);

                e.Handled = true;
                return;
            }

            // An unknown Tag falls to default and returns unhandled, leaving the view model
            // untouched.
            switch (propertyName)
            {
                case nameof(SettingsDialogViewModel.NavigationMapShortcutKey):
                    viewModel.NavigationMapShortcutKey = binding;
                    break;
                case nameof(SettingsDialogViewModel.LabelImageVisibleShortcutKey):
                    viewModel.LabelImageVisibleShortcutKey = binding;
                    break;
                case nameof(SettingsDialogViewModel.FullScreenShortcutKey):
                    viewModel.FullScreenShortcutKey = binding;
                    break;
                case nameof(SettingsDialogViewModel.RotateDropdownShortcutKey):
                    viewModel.RotateDropdownShortcutKey = binding;
                    break;
                case nameof(SettingsDialogViewModel.OpenPreviousSliceShortcutKey):
                    viewModel.OpenPreviousSliceShortcutKey = binding;
                    break;
                case nameof(SettingsDialogViewModel.OpenNextSliceShortcutKey):
                    viewModel.OpenNextSliceShortcutKey = binding;
                    break;
                case nameof(SettingsDialogViewModel.ZoomInShortcutKey):
                    viewModel.ZoomInShortcutKey = binding;
                    break;
                case nameof(SettingsDialogViewModel.ZoomOutShortcutKey):
                    viewModel.ZoomOutShortcutKey = binding;
                    break;
                case nameof(SettingsDialogViewModel.ScreenshotShortcutKey):
                    viewModel.ScreenshotShortcutKey = binding;
                    break;
                case nameof(SettingsDialogViewModel.RotateClockwiseShortcutKey):
                    viewModel.RotateClockwiseShortcutKey = binding;
                    break;
                case nameof(SettingsDialogViewModel.RotateCounterClockwiseShortcutKey):
                    viewModel.RotateCounterClockwiseShortcutKey = binding;
                    break;
                default:
                    return;
            }

            e.Handled = true;
        }
    }
}
