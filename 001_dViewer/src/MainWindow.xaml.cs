/*
 * Code-behind for the main window that keeps the view in step with MainWindowViewModel. It
 * switches between the browse and slice views, lays out one bordered MapPage per map page model in
 * a grid sized by the view model's row and column counts, highlights the selected page, and
 * forwards key presses to the view model. Property and collection change events drive these
 * updates, and the constructor runs them once for the initial state.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace d_Viewer
{
    /// <summary>
    /// 主窗口：浏览页与切片页（地图网格）切换、快捷键
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly MainWindowViewModel _viewModel;
        private readonly Dictionary<MapPageViewModel, Border> _mapBorders = new();

        public MainWindow()
        {
            InitializeComponent();
            _viewModel = new MainWindowViewModel();
            DataContext = _viewModel;
            // Subscriptions come before the first layout so no later change is missed; the two
            // calls below sync the initial state.
            _viewModel.PropertyChanged += ViewModel_PropertyChanged;
            _viewModel.MapPageViewModelItems.CollectionChanged += MapPageViewModelItems_CollectionChanged;
            UpdatePageVisibility();
            UpdateMapGrid();
        }

        /// <summary>
        /// 焦点在文本输入框中时不处理全局快捷键
        /// </summary>
        public static bool ShouldIgnoreGlobalShortcut(DependencyObject focused)
        {
            // TextBoxBase covers TextBox and RichTextBox, so typing there is not taken as a
            // shortcut.
            return focused is TextBoxBase || focused is PasswordBox;
        }

        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(MainWindowViewModel.WindowPageType):
                    UpdatePageVisibility();
                    break;
                case nameof(MainWindowViewModel.MapRowCount):
                case nameof(MainWindowViewModel.MapColumnCount):
                    UpdateMapGrid();
                    break;
                case nameof(MainWindowViewModel.SelectedPageViewModelItem):
                    UpdateSelectedBorder();
                    break;
            }
        }

        private void UpdatePageVisibility()
        {
            // PageType.SlicePage 显示切片（地图）页，PageType.MapPage 显示浏览页
            bool slicePage = _viewModel.WindowPageType == PageType.SlicePage;
            SlicePageView.Visibility = slicePage ? Visibility.Visible : Visibility.Collapsed;
            BrowsePageView.Visibility = slicePage ? Visibility.Collapsed : Visibility.Visible;
        }

        private void MapPageViewModelItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateMapGrid();
        }

        private void UpdateMapGrid()
        {
            // Row and column definitions are rebuilt every time, while existing borders are reused
            // so their MapPage controls keep their state.
            MapGrid.RowDefinitions.Clear();
            MapGrid.ColumnDefinitions.Clear();
            for (int i = 0; i < _viewModel.MapRowCount; i++)
                MapGrid.RowDefinitions.Add(new RowDefinition());
            for (int j = 0; j < _viewModel.MapColumnCount; j++)
                MapGrid.ColumnDefinitions.Add(new ColumnDefinition());

            // Iterates a copy because entries are removed from the dictionary inside the loop.
            foreach (var pair in new List<KeyValuePair<MapPageViewModel, Border>>(_mapBorders))
            {
                if (!_viewModel.MapPageViewModelItems.Contains(pair.Key))
                {
                    MapGrid.Children.Remove(pair.Value);
                    _mapBorders.Remove(pair.Key);
                }
            }

            foreach (var model in _viewModel.MapPageViewModelItems)
            {
                if (!_mapBorders.TryGetValue(model, out var border))
                {
                    // MapPage 必须是 Border 的 Child（全屏时脱离再恢复）
                    border = new Border { BorderThickness = new Thickness(1), Child = new MapPage { DataContext = model } };
                    // PreviewMouseDown tunnels, so the page is selected before the map inside
                    // handles the click.
                    border.PreviewMouseDown += (s, e) => _viewModel.SelectedPageViewModelItem = model;
                    _mapBorders[model] = border;
                    MapGrid.Children.Add(border);
                }
                // A model without Row or Column goes to the first row or column.
                Grid.SetRow(border, model.Row ?? 0);
                Grid.SetColumn(border, model.Column ?? 0);
            }
            UpdateSelectedBorder();
        }

        private void UpdateSelectedBorder()
        {
            foreach (var pair in _mapBorders)
            {
                // The highlight appears only with more than one page; a single page always gets a
                // transparent border.
                pair.Value.BorderBrush = pair.Key == _viewModel.SelectedPageViewModelItem && _mapBorders.Count > 1
                    ? (Brush)FindResource("MainBlueColor")
                    : Brushes.Transparent;
            }
        }

        private void LayoutMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem { Tag: string tag })
            {
                // The tag holds two comma-separated integers, e.g. "2,3", passed in that order to
                // UpdateMapList.
                var parts = tag.Split(',');
                _viewModel.UpdateMapList(int.Parse(parts[0]), int.Parse(parts[1]));
            }
        }

        private void ImageAdjustmentPopup_Opened(object sender, System.EventArgs e)
        {
            // The edit starts only when a page is selected; closing always ends it, passing null.
            if (_viewModel.SelectedPageViewModelItem is { } page)
                _viewModel.BeginImageAdjustmentEdit(page);
        }

        private void ImageAdjustmentPopup_Closed(object sender, System.EventArgs e)
        {
            _viewModel.EndImageAdjustmentEdit(null);
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (ShouldIgnoreGlobalShortcut(Keyboard.FocusedElement as DependencyObject))
                return;

            // Handled follows the view model's result, so keys it does not use still reach the
            // focused control.
            e.Handled = _viewModel.OnKeyDown(ShortcutBinding.GetActualKey(e), Keyboard.Modifiers);
        }

        private void Window_Closed(object sender, System.EventArgs e)
        {
            // Shutting down here means no other open window keeps the application running after
            // the main window closes.
            Application.Current.Shutdown();
        }
    }
}
