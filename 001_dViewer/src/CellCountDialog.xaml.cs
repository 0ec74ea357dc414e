/*
 * A dialog for cell counting that binds to a CountingAreaManager and drives it from buttons. Four
 * toggle buttons behave as a single-choice group that sets the manager's CellMarkType. Other
 * buttons step through counting areas, clear the selection or delete the current area. The window
 * can be dragged with the left mouse button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace d_Viewer
{
    /// <summary>
    /// CellCountDialog.xaml 的交互逻辑
    /// </summary>
    public partial class CellCountDialog
    {
        public MainWindowViewModel MainViewModel { get; }

        public CellCountDialog(CountingAreaManager countingAreaManager, MainWindowViewModel mainViewModel)
        {
            MainViewModel = mainViewModel;
            CountingAreaManager = countingAreaManager;
            // DataContext is set before InitializeComponent, so the XAML bindings resolve against
            // the manager from the start.
            DataContext = countingAreaManager;
            InitializeComponent();
            // The list can only be built after InitializeComponent has created the buttons; until
            // then it is null.
            CircleBtns = new List<ToggleButton>
            {
                RedCircleOutlineBtn,GreenCircleBtn,
                BlueCircleOutlineBtn,BlueCircleBtn,
            };
        }

        private readonly CountingAreaManager CountingAreaManager;
        /// <summary>
        /// The mutually exclusive mark-type buttons that ResetBtns keeps to one checked at a time.
        /// </summary>
        private List<ToggleButton> CircleBtns;


        private void RedCircleOutlineBtn_Checked(object sender, RoutedEventArgs e)
        {
            ResetBtns(sender);
            CountingAreaManager.CellMarkType = CellMarkType.RedOutlineCircle;
        }

        private void GreenCircleBtn_Checked(object sender, RoutedEventArgs e)
        {
            ResetBtns(sender);
            CountingAreaManager.CellMarkType = CellMarkType.GreenCircle;
        }

        private void BlueCircleOutlineBtn_Checked(object sender, RoutedEventArgs e)
        {
            ResetBtns(sender);
            CountingAreaManager.CellMarkType = CellMarkType.BlueOutlineCircle;
        }

        private void BlueCircleBtn_Checked(object sender, RoutedEventArgs e)
        {
            ResetBtns(sender);
            CountingAreaManager.CellMarkType = CellMarkType.BlueCircle;
        }

        /// <summary>
        /// When the sender is unchecked, it is checked and the method returns, and its Checked
        /// handler runs again. Otherwise every other button is unchecked, which raises Unchecked
        /// rather than Checked, so there is no recursion. The null check covers Checked events
        /// raised while CircleBtns has not yet been built.
        /// </summary>
        private void ResetBtns(object sender)
        {
            if (sender is ToggleButton thisBtn
                && thisBtn.IsChecked == false)
            {
                thisBtn.IsChecked = true;
                return;
            }
            else if (CircleBtns is not null)
            {
                foreach (var btn in CircleBtns)
                {
                    if (btn != sender)
                    {
                        btn.IsChecked = false;
                    }
                }
            }
        }


        private void PreviousBtn_Click(object sender, RoutedEventArgs e)
        {
            // The argument is a step: -1 moves to the previous area and 1 to the next.
            CountingAreaManager.NextArea(-1);
        }

        private void NextBtn_Click(object sender, RoutedEventArgs e)
        {
            CountingAreaManager.NextArea(1);
        }

        private void DeselectBtn_Click(object sender, RoutedEventArgs e)
        {
            CountingAreaManager.Deselect();
        }


        private void DeleteBtn_Click(object sender, RoutedEventArgs e)
        {
            CountingAreaManager.DeleteCurArea();
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove moves the window while the left button stays pressed.
            DragMove();
        }
    }
}
