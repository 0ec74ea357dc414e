/*
 * Hosts a Mapsui map inside a WPF user control and connects it to a MapPageViewModel, which is
 * taken from DataContext on Loaded and released on Unloaded, so Model is null outside that window
 * and most handlers check for it. Mouse wheel, drag and fling input is tracked here and handed to
 * the model when it reports sync mode, and viewport changes drive the model, the coordinate grid
 * and the scale ruler. Model events switch on the grid and magnifier, open screenshot dialogs, or
 * move the control into a modal full-screen window. The control also keeps a circular
 * field-of-view mask sized to the map, renders bitmaps with overlays suppressed, filters the
 * context menu by the mark under the pointer, and enforces channel selection rules.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using d_Viewer.Editing;
using Mapsui.UI.Wpf;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using MenuItem = System.Windows.Controls.MenuItem;
using MapsuiPoint = Mapsui.Geometries.Point;
using ShortcutKey = System.Windows.Input.Key;
using WPFPoint = System.Windows.Point;

namespace d_Viewer
{
    /// <summary>
    /// MapPage.xaml 的交互逻辑
    /// </summary>
    public partial class MapPage : UserControl
    {

        // 放大镜的鼠标拖拽标志
        bool _magnifierIsDown = false;
        // 放大镜拖拽起始点
        System.Windows.Point _magnifierStartPoint;
        // 放大镜的初始坐标
        double _magnifierLeft, _magnifierTop;
        /// <summary>
        /// Gap in device-independent units kept between the context menu and the top or bottom of
        /// the screen's working area when its MaxHeight is computed.
        /// </summary>
        private const double ContextMenuScreenMargin = 16;
        /// <summary>
        /// Lower bound for the context menu's MaxHeight, so the menu keeps at least this height
        /// even when the pointer is close to a screen edge.
        /// </summary>
        private const double ContextMenuMinHeight = 160;

        /// <summary>
        /// Assigned in UserControl_Loaded from DataContext and set back to null in
        /// UserControl_Unloaded; the model also receives MainMap as its MapControl at that point.
        /// </summary>
        public MapPageViewModel Model { get; set; }

        public MapPage()
        {
            this.InitializeComponent();

            MainMap.RenderMode = Mapsui.UI.Wpf.RenderMode.Wpf;

            // 设置MapControl的MouseWheelAnimation
            MainMap.MouseWheelAnimation.Duration = 1;
            // These handlers run for every map event; each one decides whether the model's
            // synchronized handling applies.
            MainMap.MouseWheel += MainMap_MouseWheel;
            MainMap.MouseLeftButtonDown += MainMap_MouseLeftButtonDown;
            MainMap.MouseMove += MainMap_MouseMove;
            MainMap.MouseLeftButtonUp += MainMap_MouseLeftButtonUp;
            MainMap.Fling += MainMap_Fling;
            MainMap.SizeChanged += MainMap_SizeChanged;

            // Every viewport change goes through Viewport_ViewportChanged, which updates the
            // model, redraws the grid when it is visible, and recomputes the scale ruler when the
            // resolution changed.
            MainMap.Viewport.ViewportChanged += Viewport_ViewportChanged;

            // The map uses the EPSG:3857 identifier with a MinimalTransformation, so world
            // coordinates in the grid and scale ruler are in that system's units.
            MainMap.Map.CRS = "EPSG:3857";
            MainMap.Map.Transformation = new Mapsui.Projection.MinimalTransformation();

        }

        // 全局鼠标滚轮事件:控制所有地图的缩放
        private void MainMap_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // The wheel event is forwarded to the model only when a model is attached and it
            // reports sync mode.
            if (Model != null && Model.IsSyncMap())
            {
                this.Model.MainMap_MouseWheel(MainMap, e);
            }
        }

        // 上一次鼠标位置
        MapsuiPoint? _previousMousePosition = null;
        // 当前鼠标位置
        MapsuiPoint? _currentMousePosition = null;
        // 左键是否按下
        bool _leftButtonDown = false;

        // 全局鼠标左键按下事件:控制所有地图的拖拽
        private void MainMap_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (Model != null && Model.IsSyncMap())
            {
                _leftButtonDown = true;
                // Both positions start at the press point, so the first MouseMove pans by its
                // distance from the press and not from an older position.
                _previousMousePosition = _currentMousePosition = e.GetPosition(MainMap).ToMapsui();
                // Any navigator animation the model has running on this map is stopped before the
                // drag begins.
                Model.StopNavigatorRunningAnimation(MainMap);
            }

            // The model receives every left press, whether or not sync mode applies, after the
            // drag bookkeeping above.
            Model?.LeftButtonDown(MainMap, e);
        }


        // 全局鼠标移动事件:控制所有地图的拖拽
        private void MainMap_MouseMove(object sender, MouseEventArgs e)
        {
            // A release that happened without a MouseLeftButtonUp reaching this control still ends
            // the drag here, so the map does not keep panning after the button is up.
            if (e.LeftButton == MouseButtonState.Released)
                _leftButtonDown = false;
            if (Model != null && Model.IsSyncMap() )
            {
                _currentMousePosition = e.GetPosition(MainMap).ToMapsui();
                // Panning needs all of these: a press recorded by this control, the button still
                // down, the map not pan-locked, and a known previous position.
                if (_leftButtonDown && e.LeftButton == MouseButtonState.Pressed && !MainMap.Map.PanLock && _previousMousePosition != null)
                {
                    //计算前后两个鼠标位置的差值，进行视图偏移
                    Model.ViewportTransform(MainMap, _currentMousePosition, _previousMousePosition);
                }
                // The previous position follows the pointer on every move, even without a drag, so
                // each pan step covers only the distance since the last move event.
                _previousMousePosition = _currentMousePosition;
            }

            // The model receives every move, whether or not a pan was applied.
            Model?.MouseMove(MainMap, e);

        }

        // 鼠标左键释放事件
        private void MainMap_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The drag flag is cleared whatever the sync mode, so a new drag always needs a fresh
            // press.
            _leftButtonDown = false;
            Model?.MouseLeftButtonUp(MainMap, e);
        }

        private void MainMap_Fling(object sender, Mapsui.UI.SwipedEventArgs e)
        {
            // Fling is forwarded only in sync mode and only when a model is attached.
            if (Model != null && Model.IsSyncMap() )
            {
                Model?.Fling(MainMap, e);
            }
        }

        /// <summary>
        /// 更新
        /// </summary>
        private void Viewport_ViewportChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Viewport changes that arrive before Loaded or after Unloaded are ignored.
            if(Model != null)
            {
                Model.ViewportChanged(MainMap, e);

                // The grid is rebuilt from scratch on each viewport change while it is visible, so
                // it follows panning and zooming.
                if (Model.GridVisible)
                {
                    UpdateGrid();
                }

                if (e.PropertyName == "Resolution")
                {
                    //处理比例尺动态范围主要逻辑

                    int maxDistanceSteps = (int)Math.Ceiling(MainMap.Viewport.Resolution * 200 / 5);
                    // The step count is rounded up to a multiple of 5; since each step is 5 units,
                    // maxDistance always ends up a multiple of 25.
                    if (maxDistanceSteps % 5 != 0)
                        maxDistanceSteps = (maxDistanceSteps + 5 - 1) / 5 * 5;
                    // Example: Resolution 0.3 gives ceil(0.3 * 200 / 5) = 12 steps, rounded up to
                    // 15, so maxDistance is 75 world units.
                    double maxDistance = maxDistanceSteps * 5d;
                    // A 200-pixel ruler spans Resolution * 200 world units, which is 60 units at
                    // Resolution 0.3.
                    var scaleRuleWidth = MainMap.Viewport.Resolution * 200;
                    Model.ScaleRuleModel.MaxScale = maxDistance;
                    // The ruler width works out to maxDistance / Resolution pixels, so the bar
                    // matches its rounded label: 200 * 75 / 60 = 250 pixels for Resolution 0.3.
                    Model.ScaleRuleModel.ScaleRuleWidth = 200 * maxDistance / scaleRuleWidth;
                }

            }
        }

        /// <summary>
        /// 处理了切换页面第一次加载显示不全面罩的bug
        /// </summary>
        private void MainMap_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The mask follows the map's new size, and the model is then given the chance to apply
            // an initial fit it was holding until the map had a size.
            UpdateFieldOfViewMask();
            Model?.ApplyPendingInitialFitIfReady();
        }

        internal System.Windows.Media.Imaging.BitmapSource RenderToBitmapForScreenshot(int pixelWidth, int pixelHeight)
        {
            // RenderTargetBitmap needs positive dimensions, so zero or negative sizes become 1.
            pixelWidth = Math.Max(1, pixelWidth);
            pixelHeight = Math.Max(1, pixelHeight);

            var model = Model;
            // The previous value is stored as nullable so the finally block restores it only when
            // a model existed at the start.
            bool? suppressOverlays = model?.SuppressScreenshotOverlays;
            if (model != null)
            {
                model.SuppressScreenshotOverlays = true;
                // Layout runs after overlays are hidden so the rendered frame does not include
                // them.
                UpdateLayout();
            }

            try
            {
                MainMap.RefreshGraphics();
                UpdateLayout();

                // At 96 DPI one bitmap pixel equals one device-independent unit, and the whole
                // user control is rendered, not only the map.
                var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
                    pixelWidth,
                    pixelHeight,
                    96,
                    96,
                    System.Windows.Media.PixelFormats.Pbgra32);
                bitmap.Render(this);
                // A frozen bitmap is immutable and can be passed to other threads.
                if (bitmap.CanFreeze)
                    bitmap.Freeze();
                return bitmap;
            }
            finally
            {
                // The overlay flag goes back to its earlier value and layout runs again, even when
                // rendering throws.
                if (model != null && suppressOverlays.HasValue)
                {
                    model.SuppressScreenshotOverlays = suppressOverlays.Value;
                    UpdateLayout();
                }
            }
        }

        #region 视野蒙版
        /// <summary>
        /// Sizes the mask to the map: the rectangle covers the whole map, and the ellipse is
        /// centered with a radius of half the shorter side, so an 800x600 map gets center (400,
        /// 300) and radius 300.
        /// </summary>
        private void UpdateFieldOfViewMask()
        {
            double canvasWidth = MainMap.ActualWidth;
            double canvasHeight = MainMap.ActualHeight;
            // Before the first layout the map can have zero size; the method returns then and
            // SizeChanged calls it again later.
            if (canvasWidth <= 0 || canvasHeight <= 0)
                return;
            BackRect.Rect = new Rect(0, 0, canvasWidth, canvasHeight);
            MiddleEllipse.Center = new WPFPoint(MainMap.ActualWidth / 2, MainMap.ActualHeight / 2);
            double radius = Math.Min(canvasWidth, canvasHeight) / 2;
            MiddleEllipse.RadiusX = radius; MiddleEllipse.RadiusY = radius;
        }
        #endregion

        /// <summary>
        /// Draws a world-coordinate grid over the visible extent: major lines every gridSize world
        /// units, four minor ticks between lines, and a value label on each major line.
        /// </summary>
        private void UpdateGrid()
        {
            // Old lines are always removed first, so a call made while the grid is hidden clears
            // it.
            GridCanvas.Children.Clear();
            ///画网格线、画刻度线、赋刻度值
            if (Model.GridVisible)
            {
                // Spacing grows with the zoom level; Resolution 0.25 gives ceil(25) * 2 = 50 world
                // units between lines.
                int gridSize = (int)Math.Ceiling(MainMap.Viewport.Resolution * 100) * 2;     //网格大小 粒度
                var extent = MainMap.Viewport.Extent;           //可视窗体范围
                double rangeWidth = extent.TopRight.X - extent.TopLeft.X;   //实际总宽度
                double rangeHeight = extent.TopLeft.Y - extent.BottomLeft.Y;    //实际总高度
                double screenWidth = GridCanvas.ActualWidth;                //窗体实际宽度
                double screenHeight = GridCanvas.ActualHeight;              //窗体实际高度
                //绘制处理垂直方向
                double tempXValue = Math.Ceiling(extent.TopLeft.X);
                // Steps up one unit at a time to the first multiple of gridSize at or right of the
                // left edge; with gridSize 50 and a left edge at 1020, the first line is at 1050.
                while (tempXValue % gridSize != 0)
                {
                    tempXValue++;
                }
                while (tempXValue < extent.TopRight.X)
                {
                    // World X is mapped linearly onto the canvas; with a 1000-unit extent on an
                    // 800-pixel canvas, x = 1050 lands at (1050 - 1020) / 1000 * 800 = 24 pixels.
                    double xPosition = (tempXValue - extent.TopLeft.X) / rangeWidth * screenWidth;


                    var gridLine = new Line()
                    {
                        StrokeThickness = 2,
                        Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 188, 193, 206))
                    };
                    gridLine.X1 = xPosition;
                    gridLine.Y1 = 0;
                    gridLine.X2 = xPosition;
                    gridLine.Y2 = screenHeight;
                    GridCanvas.Children.Add(gridLine);

                    // One fifth of a grid cell in screen pixels; ticks 1 to 4 are placed between
                    // this line and the next one, with the next major line standing in for the
                    // fifth.
                    var tickSpacing = gridSize / rangeWidth * screenWidth / 5;
                    for (int i = 1; i < 5; i++)
                    {
                        var tickLine = new Line()
                        {
                            StrokeThickness = 1,
                            Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 188, 193, 206))
                        };
                        tickLine.X1 = xPosition + i * tickSpacing;
                        tickLine.Y1 = 10;
                        tickLine.X2 = xPosition + i * tickSpacing;
                        tickLine.Y2 = 20;
                        GridCanvas.Children.Add(tickLine);
                    }
                    var valueLabel = new TextBlock()
                    {
                        Text = tempXValue.ToString(),
                        Foreground = System.Windows.Media.Brushes.LightGray,
                        FontSize = 16,
                    };
                    GridCanvas.Children.Add(valueLabel);
                    Canvas.SetLeft(valueLabel, xPosition);
                    Canvas.SetTop(valueLabel, 0);
                    tempXValue += gridSize;
                }
                //绘制处理水平方向
                double tempYValue = Math.Floor(extent.TopLeft.Y);
                while (tempYValue % gridSize != 0)
                {
                    tempYValue--;
                }
                while (tempYValue > extent.BottomLeft.Y)
                {
                    // Equals (top - y) / rangeHeight * screenHeight, the pixel distance below the
                    // top edge of the canvas.
                    double yPosition = -(tempYValue - extent.TopLeft.Y) / rangeHeight * screenHeight;

                    var gridLine = new Line()
                    {
                        StrokeThickness = 2,
                        Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 188, 193, 206))
                    };
                    gridLine.X1 = 0;
                    gridLine.Y1 = yPosition;
                    gridLine.X2 = screenWidth;
                    gridLine.Y2 = yPosition;
                    GridCanvas.Children.Add(gridLine);

                    // Ticks are placed below each row on screen, meaning toward lower world Y,
                    // which is the next row's direction.
                    var tickSpacing = gridSize / rangeHeight * screenHeight / 5;
                    for (int i = 1; i < 5; i++)
                    {
                        var tickLine = new Line()
                        {
                            StrokeThickness = 1,
                            Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 188, 193, 206))
                        };
                        tickLine.X1 = 10;
                        tickLine.Y1 = yPosition + i * tickSpacing;
                        tickLine.X2 = 20;
                        tickLine.Y2 = yPosition + i * tickSpacing;
                        GridCanvas.Children.Add(tickLine);
                    }
                    var valueLabel = new TextBlock()
                    {
                        Text = (-tempYValue).ToString(),
                        Foreground = System.Windows.Media.Brushes.LightGray,
                        FontSize = 16
                    };
                    RotateTransform rt = new RotateTransform(90);
                    valueLabel.LayoutTransform = rt;
                    GridCanvas.Children.Add(valueLabel);
                    Canvas.SetLeft(valueLabel, 0);
                    Canvas.SetTop(valueLabel, yPosition);
                    tempYValue -= gridSize;
                }

            }
        }


        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // If DataContext is not a MapPageViewModel, nothing is attached and Model stays null.
            var dc = this.DataContext as MapPageViewModel;
            if (dc != null)
            {
                UpdateFieldOfViewMask();
                //直接赋值
                this.Model = dc;
                this.Model.MapControl = MainMap;

                //订阅事件
                this.Model.GridVisibleVisibleChanged += GridVisibleVisibleChanged;
                // WPF can raise Loaded and Unloaded more than once as the control enters and
                // leaves a tree, and every subscription made here is removed in
                // UserControl_Unloaded.
                this.Model.MagnifierVisibleChanged += MagnifierVisibleChanged;
                this.Model.PartialScreenshotTriggered += PartialScreenshotTriggered;
                this.Model.ScreenshotTriggered += ScreenshotTriggered;
                this.Model.FullScreenTriggered += FullScreenTriggered;

                //打开切片
                string fileName = Global.NewFilePath;
                try
                {
                    // A pending path from Global.NewFilePath is opened once. It must be an
                    // existing file, or an existing directory that DcmSliceItem.IsDcmSliceItem
                    // accepts; the && binds before the ||.
                    if (!string.IsNullOrEmpty(fileName))
                    {
                        var fileExist = File.Exists(fileName);
                        var dirExist = Directory.Exists(fileName);
                        if (fileExist || dirExist && DcmSliceItem.IsDcmSliceItem(fileName))
                        {
                            this.Model.OpenSlice(fileName);
                            // Clearing the shared path after opening keeps a later Loaded from
                            // opening the same slice again.
                            Global.NewFilePath = null;
                        }

                    }
                }
                catch (Exception ex)
                {
                    // Any failure while checking or opening the path shows the message and ends
                    // the process with exit code 1.
                    HandyMessageBox.Show(Application.Current.MainWindow, ex.Message);
                    Environment.Exit(1);
                }
            }
        }

        /// <summary>
        /// Holds the Border the control was removed from while it is shown full screen; it is set
        /// back to null when the control returns.
        /// </summary>
        private Border? _thisParent;

        /// <summary>
        /// Moves this control out of its Border parent into a borderless, maximized modal window
        /// and returns it when that window closes. Nothing happens without a MainModel or a Border
        /// parent.
        /// </summary>
        private void FullScreenTriggered(object? sender, EventArgs e)
        {
            if (this.Model?.MainModel == null)
                return;
            if (base.Parent is not Border thisParent)
                return;

            // This page becomes the main model's selected page before any full-screen key handling
            // runs.
            this.Model.MainModel.SelectedPageViewModelItem = this.Model;

            //脱离父节点
            _thisParent = thisParent;
            ((Border)_thisParent).Child = null;
            // Escape can arrive through several paths and Closed also fires, so this flag makes
            // the return to the parent happen only once.
            bool restored = false;
            Window fullScreenWindow = new Window()
            {
                WindowStyle = WindowStyle.None,
                WindowState = WindowState.Maximized,
                ResizeMode = ResizeMode.NoResize,
                Width = SystemParameters.PrimaryScreenWidth,
                Height = SystemParameters.PrimaryScreenHeight,
                Left = 0,
                Top = 0,
                Content = this,
                DataContext = this.Model,
            };
            IntPtr fullScreenHandle = IntPtr.Zero;

            void RestoreToParent()
            {
                if (restored)
                    return;

                restored = true;
                // A visual can have only one parent, so the window gives up the control before the
                // Border takes it back.
                fullScreenWindow.Content = null;
                if (_thisParent is Border restoreParent)
                    ((Border)_thisParent).Child = this;
                _thisParent = null;
            }

            void ExitFullScreen()
            {
                RestoreToParent();
                fullScreenWindow.Close();
            }

            // Escape or the configured full-screen shortcut leaves full screen; any other key is
            // passed to the main model with this page selected, and Handled follows the model's
            // answer.
            void OnFullScreenPreviewKeyDown(object? sender, KeyEventArgs keyArgs)
            {
                ShortcutKey key = ShortcutBinding.GetActualKey(keyArgs);
                ModifierKeys modifiers = Keyboard.Modifiers;
                if (key == ShortcutKey.Escape || this.Model.MainModel!.FullScreenShortcutKey.Matches(key, modifiers))
                {
                    keyArgs.Handled = true;
                    ExitFullScreen();
                    return;
                }

                this.Model.MainModel!.SelectedPageViewModelItem = this.Model;
                keyArgs.Handled = this.Model.MainModel!.OnKeyDown(key, modifiers);
            }

            fullScreenWindow.PreviewKeyDown += OnFullScreenPreviewKeyDown;
            // The window handle becomes available only after source initialization; the hook is
            // attached then, and the handle is stored for the thread message filter below.
            fullScreenWindow.SourceInitialized += (s, args) =>
            {
                fullScreenHandle = new WindowInteropHelper(fullScreenWindow).Handle;
                (HwndSource.FromVisual(fullScreenWindow) as HwndSource)?.AddHook((IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) =>
                {
                    // Window messages are turned into keys, except when
                    // MainWindow.ShouldIgnoreGlobalShortcut rejects the focused element; the hook
                    // itself always returns zero and reports through handled.
                    if (ShortcutBinding.TryGetKeyFromWindowMessage(hwnd, msg, wParam, lParam, out ShortcutKey hookKey)
                        && !MainWindow.ShouldIgnoreGlobalShortcut(Keyboard.FocusedElement as DependencyObject))
                    {
                        ModifierKeys modifiers = Keyboard.Modifiers;
                        if (hookKey == ShortcutKey.Escape || this.Model.MainModel!.FullScreenShortcutKey.Matches(hookKey, modifiers))
                        {
                            handled = true;
                            ExitFullScreen();
                        }
                        else
                        {
                            this.Model.MainModel!.SelectedPageViewModelItem = this.Model;
                            handled = this.Model.MainModel!.TryHandleShortcutKeyDown(hookKey, modifiers);
                        }
                    }
                    return IntPtr.Zero;
                });
            };
            // Closing the window by any other means still puts the control back in its Border.
            fullScreenWindow.Closed += (s, args) => RestoreToParent();

            // Thread-level filter limited to messages for the full-screen window that no earlier
            // handler has marked handled; it applies the same exit and shortcut rules as the hook.
            void FullScreenComponentMessageFilter(ref MSG msg, ref bool handled)
            {
                if (handled || msg.hwnd != fullScreenHandle)
                    return;
                if (!ShortcutBinding.TryGetKeyFromWindowMessage(msg.hwnd, msg.message, msg.wParam, msg.lParam, out ShortcutKey componentKey)
                    || MainWindow.ShouldIgnoreGlobalShortcut(Keyboard.FocusedElement as DependencyObject))
                    return;

                ModifierKeys modifiers = Keyboard.Modifiers;
                if (componentKey == ShortcutKey.Escape || this.Model.MainModel!.FullScreenShortcutKey.Matches(componentKey, modifiers))
                {
                    handled = true;
                    ExitFullScreen();
                }
                else
                {
                    this.Model.MainModel!.SelectedPageViewModelItem = this.Model;
                    handled = this.Model.MainModel!.TryHandleShortcutKeyDown(componentKey, modifiers);
                }
            }

            // ShowDialog blocks until the window closes, so the filter is active only for the
            // full-screen session, and the finally block removes it even if showing throws.
            ComponentDispatcher.ThreadFilterMessage += FullScreenComponentMessageFilter;
            try
            {
                fullScreenWindow.ShowDialog();
            }
            finally
            {
                ComponentDispatcher.ThreadFilterMessage -= FullScreenComponentMessageFilter;
            }
        }

        /// <summary>
        /// A click on the map selects this page in the main model and gives the map keyboard focus.
        /// </summary>
        private void MainMap_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (this.Model?.MainModel != null)
            {
                this.Model.MainModel.SelectedPageViewModelItem = this.Model;
            }

            MainMap.Focus();
        }

        private void ScreenshotTriggered(object? sender, EventArgs e)
        {
            var screenShot = new ScreenshotDialog(this);
            screenShot.ShowDialog();
        }

        private void PartialScreenshotTriggered(object? sender, EventArgs e)
        {

            // The dialog is placed over the map using the map's top-left screen point scaled by
            // the DPI factors, and it is sized to the viewport.
            var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
            //透明窗体的左上角坐标
            var window = Application.Current.MainWindow;
            WPFPoint mainMapPoint = MainMap.PointToScreen(new WPFPoint(0, 0));

            var screenShot = new PartialScreenshotDialog(this)
            {
                Owner = null,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Width = MainMap.Viewport.Width,
                Height = MainMap.Viewport.Height,
                Top = mainMapPoint.Y / dpi.DpiScaleX,
                Left = mainMapPoint.X / dpi.DpiScaleY,
            };
            screenShot.ShowDialog();
        }

        /// <summary>
        /// Showing the magnifier centers it for a 500-unit size and starts feeding pointer
        /// positions to the model; hiding it removes that MouseMove handler.
        /// </summary>
        private void MagnifierVisibleChanged(object? sender, EventArgs e)
        {
            if (Model.MagnifierVisible)
            {
                Canvas.SetLeft(TheMagnifier, (this.ActualWidth - 500) / 2);
                Canvas.SetTop(TheMagnifier, (this.ActualHeight - 500) / 2);
                this.MouseMove += MapPage_MouseMove;
            }
            else
            {
                this.MouseMove -= MapPage_MouseMove;
            }
        }

        private void MapPage_MouseMove(object sender, MouseEventArgs e)
        {
            if (Model.MagnifierVisible)
            {
                // The pointer's screen position on the map is converted to world coordinates
                // before it goes to the model.
                var position = MainMap.Viewport.ScreenToWorld(e.GetPosition(MainMap).ToMapsui());
                Model.SetMagnifierCapturetPoint(position);
            }
        }

        private void GridVisibleVisibleChanged(object? sender, EventArgs e)
        {
            UpdateGrid();
        }

        /// <summary>
        /// Removes every model subscription made in Loaded and clears Model, which turns the
        /// null-guarded handlers into no-ops until the next Loaded.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if(Model != null)
            {
                Model.GridVisibleVisibleChanged -= GridVisibleVisibleChanged;
                Model.MagnifierVisibleChanged -= MagnifierVisibleChanged;
                Model.PartialScreenshotTriggered -= PartialScreenshotTriggered;
                Model.ScreenshotTriggered -= ScreenshotTriggered;
                Model.FullScreenTriggered -= FullScreenTriggered;
                Model = null;
            }

          
        }

        private void Magnifier_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Capturing the mouse keeps move and release events coming to the magnifier even when
            // the pointer leaves it mid-drag.
            TheMagnifier.CaptureMouse();//捕获鼠标，不管显示不显示，只要进来，后面的事情它全权处理
            _magnifierStartPoint = e.GetPosition(MagnifierCanvas);//起始位置(不能捕获)
            _magnifierLeft = Canvas.GetLeft(TheMagnifier);
            _magnifierTop = Canvas.GetTop(TheMagnifier);
            _magnifierIsDown = true;
        }

        private void Magnifier_MouseMove(object sender, MouseEventArgs e)
        {
            if (_magnifierIsDown)
            {
                // The new position is the start offset plus the pointer delta; from start (100,
                // 100) with Left 150, a pointer at (130, 90) gives Left 180 and moves Top up by
                // 10.
                Point NewPosition = e.GetPosition(MagnifierCanvas);
                double s1 = NewPosition.X - _magnifierStartPoint.X;
                double s2 = NewPosition.Y - _magnifierStartPoint.Y;
                Canvas.SetLeft(TheMagnifier, _magnifierLeft + s1);
                Canvas.SetTop(TheMagnifier, _magnifierTop + s2);
            }
        }

        private void Magnifier_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            TheMagnifier.ReleaseMouseCapture();
            // Releasing the capture and clearing the flag ends the drag; later moves no longer
            // reposition the magnifier.
            _magnifierIsDown = false;
        }

        private void UserControl_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // The menu is suppressed entirely when no model is attached or no slice is open.
            if (Model == null || Model.SliceNotOpened)
            {
                e.Handled = true;
            }
            else
            {
                if (Model.MainModel != null)
                {
                    Model.MainModel.SelectedPageViewModelItem = Model;
                }

                UpdateContextMenuMaxHeight();

                // While a feature is being drawn, all menu items are collapsed.
                if (Model._drawingFeature != null)
                {
                    foreach (MenuItem item in ContextMenu.Items)
                    {
                        item.Visibility = Visibility.Collapsed;
                    }
                    return;
                }

                MarkFeature? hitFeature = null;
                var pixel = Mouse.GetPosition(MainMap).ToMapsui();
                var mapinfo = MainMap.GetMapInfo(pixel);
                // A hit on a control point counts as a hit on the mark it belongs to; any other
                // feature type counts as no hit.
                if (mapinfo.Feature is ControlledPointFeature controlledPointFeature)
                    hitFeature = controlledPointFeature.MarkFeature;
                else if (mapinfo.Feature is MarkFeature markFeature)
                    hitFeature = markFeature;

                // The hit mark, or null, is stored on the model before the menu opens.
                Model.CurMarkFeature = hitFeature;

                foreach (MenuItem item in ContextMenu.Items)
                {
                    // Edit and delete items appear only over a mark, and every other item appears
                    // only when no mark was hit.
                    if (item.Name == nameof(EditMarkItem) || item.Name == nameof(DeleteMarkItem))
                    {
                        item.Visibility = hitFeature == null ? Visibility.Collapsed : Visibility.Visible;
                        continue;
                    }

                    item.Visibility = hitFeature == null ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Caps the context menu's height at the larger of the space above or below the pointer on
        /// its screen, minus the margin, and never below ContextMenuMinHeight.
        /// </summary>
        private void UpdateContextMenuMaxHeight()
        {
            if (ContextMenu == null)
                return;

            var mousePositionInControl = Mouse.GetPosition(this);
            // PointToScreen gives device pixels, which is also what Screen.FromPoint expects; the
            // working area and pointer Y are then divided by the DPI scale into device-independent
            // units.
            var mousePosition = this.PointToScreen(mousePositionInControl);
            var dpi = VisualTreeHelper.GetDpi(this);
            var screen = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point(
                (int)Math.Round(mousePosition.X),
                (int)Math.Round(mousePosition.Y)));

            double top = screen.WorkingArea.Top / dpi.DpiScaleY;
            double bottom = screen.WorkingArea.Bottom / dpi.DpiScaleY;
            double mouseY = mousePosition.Y / dpi.DpiScaleY;
            double availableAbove = mouseY - top - ContextMenuScreenMargin;
            double availableBelow = bottom - mouseY - ContextMenuScreenMargin;

            // Example at scale 1 with a working area from 0 to 1080 and the pointer at Y 900: 884
            // above and 164 below, so MaxHeight is 884.
            ContextMenu.MaxHeight = Math.Max(
                ContextMenuMinHeight,
                Math.Max(availableAbove, availableBelow));
        }
        private void ChannelBtn_Click(object sender, RoutedEventArgs e)
        {
            if (Model == null || Model.ChannelColors == null)
                return;
            if (sender is not ToggleButton toggleButton)
                return;

            // If this click left no channel checked, the clicked button is checked again, so at
            // least one channel remains selected.
            if (Model.ChannelColors.All(i => i.Value.IsChecked == false))
            {
                toggleButton.IsChecked = true;
            }
            // Outside fusion mode channels are single-select: checking one unchecks every entry
            // whose key differs from the button's Tag string. Fusion mode allows several channels.
            if (!Model.IsFusionMode)
            {
                if (toggleButton.IsChecked == true)
                {
                    //获取当前的tag标签
                    string tagChannel = (string)toggleButton.Tag;

                    //更新其它通道
                    foreach (var item in Model.ChannelColors)
                    {
                        if (item.Key != tagChannel)
                        {
                            item.Value.IsChecked = false;
                        }
                    }
                }

            }
            Model.UpdateChannelColors();
        }
        private void RgbToggleButton_Click(object sender, RoutedEventArgs e)
        {
            if (Model == null || Model.ChannelColors == null)
                return;

            if (sender is not ToggleButton)
                return;

            // Outside fusion mode only the first checked entry in enumeration order stays checked;
            // with B and C checked in that order, C is unchecked.
            if (!Model.IsFusionMode)
            {
                bool filledChannel = false;

                //更新其它通道
                foreach (var item in Model.ChannelColors)
                {
                    if (filledChannel && item.Value.IsChecked)
                    {
                        item.Value.IsChecked = false;
                    }
                    else if (item.Value.IsChecked)
                    {
                        filledChannel = true;
                    }
                }

            }

            // The model recomputes channel colors after any change to the checked set.
            Model.UpdateChannelColors();
        }
    }
}
