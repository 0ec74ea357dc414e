using System.Windows.Controls;

namespace d_Viewer
{
    /// <summary>
    /// MapView 구성 컨트롤 영상(슬라이드) Scale bar 표시, 기준을 수정하는 역할.
    /// </summary>
    public partial class ScaleBarView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ScaleBarView"/> class.
        /// </summary>
        public ScaleBarView()
        {
            // All display and behaviour come from the XAML markup; there is no code-behind logic.
            InitializeComponent();
        }
    }
}
