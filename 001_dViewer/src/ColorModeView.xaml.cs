/*
 * Code-behind that only loads the color mode view's XAML and holds no logic.
 */
using System.Windows.Controls;

namespace d_Viewer
{
    /// <summary>
    /// ColorModeView.xaml 的交互逻辑
    /// </summary>
    public partial class ColorModeView : UserControl
    {
        public ColorModeView()
        {
            InitializeComponent();
        }
    }
}
