using System.Windows.Controls;

namespace d_Viewer
{
    /// <summary>
    /// MapView 구성 컨트롤 영상(슬라이드) Scale rule 표시.
    /// </summary>
    public partial class ScaleRuleView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ScaleRuleView"/> class.
        /// </summary>
        public ScaleRuleView()
        {
            // All display comes from the XAML markup; there is no code-behind logic.
            InitializeComponent();
        }
    }
}
