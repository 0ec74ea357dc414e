/*
 * Code-behind for the about window: one handler closes it, and pressing the left mouse button on
 * the window starts dragging it.
 */
using System.Windows;
using System.Windows.Input;

namespace d_Viewer
{
    /// <summary>
    /// Interaction logic for AboutDialog.xaml
    /// </summary>
    public partial class AboutDialog : Window
    {
        public AboutDialog()
        {
            InitializeComponent();
        }

        private void DialogContent_Close(object sender, RoutedEventArgs e) => this.Close();

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => this.DragMove();
    }
}
