/*
 * Dialog that edits a mark feature's display properties: the constructor fills the controls from
 * the feature and builds one toggle button per palette color, and only OK writes the values back,
 * rebuilds the label and redraws the selected page's edit layer. Cancel leaves the feature
 * untouched; both set DialogResult, which closes the dialog.
 */
using d_Viewer.Editing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace d_Viewer
{
    /// <summary>
    /// 标注属性对话框：名称、颜色、线宽、描述、测量信息/备注的显示
    /// </summary>
    public partial class GeometryPropertyWindow : Window
    {
        private static readonly Color[] MarkColors =
        {
            Colors.Blue, Colors.Red, Colors.Lime, Colors.Yellow, Colors.Cyan, Colors.Magenta, Colors.Orange, Colors.Black, Colors.White
        };

        private readonly MainWindowViewModel _mainModel;
        private readonly MarkFeature _markFeature;
        private Color _selectedColor;

        /// <summary>
        /// true：编辑已有标注；false：新建标注后设置属性
        /// </summary>
        public bool Edit { get; set; } = true;

        public GeometryPropertyWindow(MainWindowViewModel mainModel, MarkFeature markFeature)
        {
            _mainModel = mainModel;
            _markFeature = markFeature;
            InitializeComponent();
            Owner = Application.Current.MainWindow;

            NameTextBox.Text = markFeature.Name;
            DescriptionTextBox.Text = markFeature.Description;
            LineWidthSlider.Value = markFeature.LineWidth;
            MeasureInforCheckBox.IsChecked = markFeature.DisplayMeasureInfor;
            RemarksCheckBox.IsChecked = markFeature.DisplayRemarks;
            _selectedColor = markFeature.MarkColor;

            // Each button's handler captures its own loop color.
            foreach (var color in MarkColors)
            {
                var button = new ColorToggleButton(color);
                button.Click += (s, e) => SelectColor(color);
                ColorPanel.Children.Add(button);
            }
            // If the feature's color is not in the palette, no button is checked but
            // _selectedColor still holds it, so OK keeps that color.
            SelectColor(_selectedColor);
        }

        private void SelectColor(Color color)
        {
            _selectedColor = color;
            foreach (ColorToggleButton button in ColorPanel.Children)
            {
                button.IsChecked = button.Color == color;
            }
        }

        private void OkBtn_Click(object sender, RoutedEventArgs e)
        {
            // A blank name keeps the old one; other names are stored trimmed.
            if (!string.IsNullOrWhiteSpace(NameTextBox.Text))
            {
                _markFeature.Name = NameTextBox.Text.Trim();
            }
            _markFeature.Description = DescriptionTextBox.Text ?? string.Empty;
            _markFeature.LineWidth = LineWidthSlider.Value;
            _markFeature.DisplayMeasureInfor = MeasureInforCheckBox.IsChecked == true;
            _markFeature.DisplayRemarks = RemarksCheckBox.IsChecked == true;
            // Only an actual change is recorded in MarkFeature._lastTimeSelectedColor.
            if (_markFeature.MarkColor != _selectedColor)
            {
                _markFeature.MarkColor = _selectedColor;
                MarkFeature._lastTimeSelectedColor = _selectedColor;
            }
            // The label text is rebuilt first, then the cached renders of the feature and its
            // label are cleared and the layer is told its data changed, so the new values are
            // drawn.
            _markFeature.UpdateText();
            _markFeature.RenderedGeometry.Clear();
            _markFeature.LabelFeature?.RenderedGeometry.Clear();
            _mainModel?.SelectedPageViewModelItem?.EditLayer?.DataHasChanged();
            DialogResult = true;
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove only works while the left button is held down.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        /// <summary>
        /// 颜色选择按钮
        /// </summary>
        private sealed class ColorToggleButton : System.Windows.Controls.Primitives.ToggleButton
        {
            public Color Color { get; }

            /// <summary>
            /// A 22-pixel square filled with the color, with 4 pixels of space on its right.
            /// </summary>
            public ColorToggleButton(Color color)
            {
                Color = color;
                Width = 22;
                Height = 22;
                Margin = new Thickness(0, 0, 4, 0);
                Background = new SolidColorBrush(color);
            }
        }
    }
}
