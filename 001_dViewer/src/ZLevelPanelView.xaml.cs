using System.Windows.Controls;

namespace d_Viewer
{
    /// <summary>
    /// ZLevelPanelView.xaml 的交互逻辑：切换 .prilavel 的 Z 层
    /// </summary>
    public partial class ZLevelPanelView : UserControl
    {
        /// <summary>
        /// Only loads the XAML layout; this file adds no behaviour.
        /// </summary>
        public ZLevelPanelView()
        {
            InitializeComponent();
        }
    }
}
