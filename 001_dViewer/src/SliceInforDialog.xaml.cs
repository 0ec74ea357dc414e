/*
 * Code-behind for a borderless dialog that closes on its content's close event and drags on any
 * left click it receives.
 */
using System.Windows;
using System.Windows.Input;
using d_Viewer; 

namespace d_Viewer
{
    public partial class SliceInforDialog : Window
    {
        public SliceInforDialog()
        {
            InitializeComponent();
        }

        private void DialogContent_Close(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }
    }
}
