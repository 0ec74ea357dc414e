/*
 * Code-behind for a user control that only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace d_Viewer
{
    /// <summary>
    /// Magnifier.xaml 的交互逻辑
    /// </summary>
    public partial class Magnifier : UserControl
    {
        public Magnifier()
        {
            InitializeComponent();
        }
    }
}
