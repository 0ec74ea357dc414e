/*
 * Lets the user pick and save a rectangular crop of the map page. The constructor renders the page
 * into a Mat once and shows a half-darkened copy as the backdrop. It also creates the selection
 * rectangle and a separate borderless toolbar window. Canvas and rectangle mouse handlers either
 * draw a new selection or move the existing one, clamp it to the snapshot and apply the toolbar's
 * ratio buttons; the resize helpers keep an anchor corner fixed. During a drag the toolbar window
 * is made click-through by a window-message hook, and a timer ends the drag once the button is up.
 * ScreenshotArea repaints the backdrop with the selection at full brightness, and Screenshot crops
 * the undarkened snapshot, optionally downsizes it and writes it to a file.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;
using Point = System.Windows.Point;
using Rect = OpenCvSharp.Rect;
using Window = System.Windows.Window;
using WinForms = System.Windows.Forms;

namespace d_Viewer;

/// <summary>
///     PartialScreenshotDialog.xaml 的交互逻辑
/// </summary>
public partial class PartialScreenshotDialog
{
    private readonly MapPage _mapPage;
    /// <summary>
    /// Snapshot captured once in the constructor. Its Width/Height serve as the canvas bounds for
    /// every clamp, and all crops read from it. It is disposed in the Closed handler, so nothing
    /// may read it after the dialog closes.
    /// </summary>
    private readonly Mat _screenSrc;
    /// <summary>
    /// State for drawing a new selection: the start point is the press position and the current
    /// point is the latest mouse position.
    /// </summary>
    private bool _sceneMouseDown;
    private Point _sceneStartPoint;
    private Point _sceneCurrentPoint;
    /// <summary>
    /// Win32 HTTRANSPARENT result: returned from the hook so hits on the toolbar window pass to the
    /// window beneath it.
    /// </summary>
    private static readonly IntPtr HtTransparent = new(-1);
    /// <summary>
    /// State for moving the existing selection. Each move is computed from the press position plus
    /// the mouse delta, not added up step by step.
    /// </summary>
    private bool _rectMouseDown;
    private Point _rectStartPoint;
    private Point _rectCurrentPoint;
    private double _rectStartLeft;
    private double _rectStartTop;
    public ScreenshotToolBar ScreenshotToolBar;
    private Window? _screenshotToolBarWindow;
    /// <summary>
    /// Read by both the window hook and the drag watch timer, and written only through
    /// SetScreenshotToolBarWindowClickThrough.
    /// </summary>
    private bool _screenshotToolBarWindowClickThrough;
    private HwndSource? _screenshotToolBarHwndSource;
    private readonly DispatcherTimer _screenshotDragWatchTimer;
    /// <summary>
    /// Toolbar position in BackCanvas coordinates, converted to screen coordinates whenever the
    /// toolbar window is placed.
    /// </summary>
    private double _toolBarCanvasLeft;
    private double _toolBarCanvasTop;
    private ScreenshotRect _screenshotRect;
    internal double CaptureMaxWidth => _screenSrc.Width;
    internal double CaptureMaxHeight => _screenSrc.Height;

    public PartialScreenshotDialog(MapPage mapPage)
    {
        // InitializeComponent must run first because BackImage and BackCanvas come from the XAML.
        InitializeComponent();
        _mapPage = mapPage;
        _screenSrc = CaptureMapPageWithoutScreenshotOverlays();
        using Mat darkMat0 = Mat.Zeros(_screenSrc.Size(), _screenSrc.Type());
        using var darkMat = new Mat();
        // With weights 0.5 and 0 and gamma 0, each channel is halved, e.g. 200 becomes 100. The
        // zero Mat contributes nothing but supplies the required size and type.
        Cv2.AddWeighted(_screenSrc, 0.5, darkMat0, 0, 0, darkMat);
        BackImage.Source = darkMat.ToBitmapSource();
        _screenshotRect = new ScreenshotRect(this);
        _screenshotRect.Rect.MouseLeftButtonDown += Rect_MouseLeftButtonDown;
        _screenshotRect.Rect.MouseLeftButtonUp += Rect_MouseLeftButtonUp;
        // Model may be null, in which case the toolbar receives null.
        ScreenshotToolBar = new ScreenshotToolBar(this, _mapPage.Model?.MainModel);
        _screenshotDragWatchTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(16)
        };
        _screenshotDragWatchTimer.Tick += ScreenshotDragWatchTimer_Tick;
        // The toolbar window is only built here. It is shown in Loaded, because WPF refuses to
        // make a window the Owner before that window has been shown.
        CreateScreenshotToolBarWindow();
        Loaded += PartialScreenshotDialog_Loaded;
        Closed += PartialScreenshotDialog_Closed;
        LocationChanged += PartialScreenshotDialog_LocationChanged;
        // Restores toolbar hit-testing if capture is lost without a mouse-up. The timer and drag
        // flags are left as they are.
        BackCanvas.LostMouseCapture += BackCanvas_LostMouseCapture;
    }

    private Mat CaptureMapPageWithoutScreenshotOverlays()
    {
        var model = _mapPage.Model;
        // Remembers the flag so it can be restored afterwards. With no model nothing is changed or
        // restored.
        var originalSuppressScreenshotOverlays = model?.SuppressScreenshotOverlays ?? false;
        if (model != null)
        {
            model.SuppressScreenshotOverlays = true;
            _mapPage.UpdateLayout();
        }

        // The try/finally restores the overlay flag even if rendering or encoding throws.
        try
        {
            _mapPage.MainMap.RefreshGraphics();
            _mapPage.UpdateLayout();

            // The bitmap is sized from MainMap but renders the whole _mapPage into it, so anything
            // beyond that size is cut off. At 96 dpi one device-independent unit becomes one
            // pixel, which keeps Mat coordinates equal to canvas coordinates.
            var target = new RenderTargetBitmap((int)_mapPage.MainMap.ActualWidth, (int)_mapPage.MainMap.ActualHeight,
                96, 96, PixelFormats.Pbgra32);
            target.Render(_mapPage);

            using var stream = new MemoryStream();
            // The frame is encoded to PNG in memory and decoded by OpenCV, yielding a Mat the same
            // pixel size as the bitmap.
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(target));
            encoder.Save(stream);
            return Mat.FromImageData(stream.ToArray());
        }
        finally
        {
            if (model != null)
            {
                model.SuppressScreenshotOverlays = originalSuppressScreenshotOverlays;
                _mapPage.UpdateLayout();
            }
        }
    }

    private void CreateScreenshotToolBarWindow()
    {
        // ShowActivated false keeps focus on the dialog when the toolbar appears, and
        // SizeToContent makes the window exactly the toolbar's size.
        _screenshotToolBarWindow = new Window
        {
            Content = ScreenshotToolBar,
            WindowStartupLocation = WindowStartupLocation.Manual,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            SizeToContent = SizeToContent.WidthAndHeight,
            ShowActivated = false
        };
        // Enter pressed while the toolbar window has focus closes the dialog, matching
        // Window_KeyDown.
        _screenshotToolBarWindow.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                Close();
            }
        };
        // The hook can only be attached once the window has an HWND, which is first available at
        // SourceInitialized.
        _screenshotToolBarWindow.SourceInitialized += ScreenshotToolBarWindow_SourceInitialized;
    }

    private void PartialScreenshotDialog_Loaded(object sender, RoutedEventArgs e)
    {
        ShowScreenshotToolBarWindow();
    }

    private void PartialScreenshotDialog_Closed(object? sender, EventArgs e)
    {
        // The toolbar window is torn down before the snapshot is disposed. The order matters
        // because the toolbar may still call back into this dialog.
        CloseScreenshotToolBarWindow();
        _screenSrc.Dispose();
    }

    private void PartialScreenshotDialog_LocationChanged(object? sender, EventArgs e)
    {
        UpdateScreenshotToolBarWindowPosition();
    }

    private void ShowScreenshotToolBarWindow()
    {
        if (_screenshotToolBarWindow == null)
        {
            return;
        }

        // Owning the toolbar window keeps it above the dialog and ties its lifetime to the dialog.
        if (!ReferenceEquals(_screenshotToolBarWindow.Owner, this))
        {
            _screenshotToolBarWindow.Owner = this;
        }

        // The window is positioned before Show so it does not appear at a default spot first.
        UpdateScreenshotToolBarWindowPosition();
        if (!_screenshotToolBarWindow.IsVisible)
        {
            _screenshotToolBarWindow.Show();
        }
    }

    private void CloseScreenshotToolBarWindow()
    {
        if (_screenshotToolBarWindow == null)
        {
            return;
        }

        // Undoes any running drag so no timer tick or hook result outlives the window.
        _screenshotDragWatchTimer.Stop();
        SetScreenshotToolBarWindowClickThrough(false);
        ScreenshotToolBar.IsHitTestVisible = true;

        var toolBarWindow = _screenshotToolBarWindow;
        // The field is cleared before closing, so SourceInitialized and the position update become
        // no-ops during teardown.
        _screenshotToolBarWindow = null;
        DetachScreenshotToolBarWindowHook();
        toolBarWindow.SourceInitialized -= ScreenshotToolBarWindow_SourceInitialized;
        // Detaches ScreenshotToolBar from the window, since a WPF element can have only one
        // parent.
        toolBarWindow.Content = null;
        toolBarWindow.Close();
    }

    private void MoveScreenshotToolBar(double canvasLeft, double canvasTop)
    {
        _toolBarCanvasLeft = canvasLeft;
        _toolBarCanvasTop = canvasTop;
        UpdateScreenshotToolBarWindowPosition();
    }

    private void UpdateScreenshotToolBarWindowPosition()
    {
        if (_screenshotToolBarWindow == null)
        {
            return;
        }

        // PointToScreen yields physical pixels and Left/Top expect device-independent units. At
        // 150% scaling, screen point (300,150) becomes Left 200, Top 100.
        var screenPoint = BackCanvas.PointToScreen(new Point(_toolBarCanvasLeft, _toolBarCanvasTop));
        DpiScale dpi = VisualTreeHelper.GetDpi(this);
        _screenshotToolBarWindow.Left = screenPoint.X / dpi.DpiScaleX;
        _screenshotToolBarWindow.Top = screenPoint.Y / dpi.DpiScaleY;
    }

    internal void BeginScreenshotDrag()
    {
        // Capturing on BackCanvas keeps move and up events coming while the pointer passes over
        // the toolbar or leaves the dialog.
        BackCanvas.CaptureMouse();
        SetScreenshotToolBarWindowClickThrough(true);
        ScreenshotToolBar.IsHitTestVisible = false;
        // The guard avoids restarting the timer when a drag begins twice.
        if (!_screenshotDragWatchTimer.IsEnabled)
        {
            _screenshotDragWatchTimer.Start();
        }
    }

    /// <summary>
    /// Safe to call repeatedly: each step either checks state first or only resets it. It is called
    /// from mouse-up, the timer and closing.
    /// </summary>
    internal void EndScreenshotDrag()
    {
        _screenshotDragWatchTimer.Stop();
        if (BackCanvas.IsMouseCaptured)
        {
            BackCanvas.ReleaseMouseCapture();
        }

        SetScreenshotToolBarWindowClickThrough(false);
        ScreenshotToolBar.IsHitTestVisible = true;
    }

    private void BackCanvas_LostMouseCapture(object sender, MouseEventArgs e)
    {
        SetScreenshotToolBarWindowClickThrough(false);
        ScreenshotToolBar.IsHitTestVisible = true;
    }

    internal void CloseFromScreenshotToolBar()
    {
        // Ends any drag first so the timer and capture are released before the window closes.
        EndScreenshotDrag();
        Close();
    }

    private void ScreenshotDragWatchTimer_Tick(object? sender, EventArgs e)
    {
        // Catches a release the dialog never saw, such as one over another window, by polling the
        // real button state every 16 ms.
        if (_screenshotToolBarWindowClickThrough && Mouse.LeftButton != MouseButtonState.Pressed)
        {
            EndScreenshotDrag();
        }
    }

    private void SetScreenshotToolBarWindowClickThrough(bool clickThrough)
    {
        _screenshotToolBarWindowClickThrough = clickThrough;
    }

    private void ScreenshotToolBarWindow_SourceInitialized(object? sender, EventArgs e)
    {
        if (_screenshotToolBarWindow == null)
        {
            return;
        }

        // The reference check prevents adding the hook twice to the same source. Any earlier hook
        // is removed before the new one is attached.
        var hwndSource = PresentationSource.FromVisual(_screenshotToolBarWindow) as HwndSource;
        if (hwndSource == null || ReferenceEquals(hwndSource, _screenshotToolBarHwndSource))
        {
            return;
        }

        DetachScreenshotToolBarWindowHook();
        _screenshotToolBarHwndSource = hwndSource;
        _screenshotToolBarHwndSource.AddHook(ScreenshotToolBarWindowHook);
    }

    private void DetachScreenshotToolBarWindowHook()
    {
        if (_screenshotToolBarHwndSource == null)
        {
            return;
        }

        _screenshotToolBarHwndSource.RemoveHook(ScreenshotToolBarWindowHook);
        _screenshotToolBarHwndSource = null;
    }

    private IntPtr ScreenshotToolBarWindowHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        const int WmNcHitTest = 0x84;
        // Only non-client hit tests are answered, and only during a drag. All other messages
        // return zero with handled left false, so normal processing goes on.
        if (_screenshotToolBarWindowClickThrough && msg == WmNcHitTest)
        {
            handled = true;
            return HtTransparent;
        }

        return IntPtr.Zero;
    }

    #region 窗口截图

    private void Rect_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // If LineMouseDown() reports true, the press is left to _screenshotRect and no move
        // starts.
        if (_screenshotRect.LineMouseDown())
        {
            return;
        }

        _rectMouseDown = true;
        _rectStartPoint = e.GetPosition(BackCanvas);
        _rectStartLeft = Canvas.GetLeft(_screenshotRect.Rect);
        _rectStartTop = Canvas.GetTop(_screenshotRect.Rect);
        // Moving the selection uses the same capture and click-through handling as drawing one.
        BeginScreenshotDrag();
    }

    private void Rect_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _rectMouseDown = false;
        EndScreenshotDrag();
    }

    #endregion 窗口截图

    #region 矩形截图

    private void Canvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_screenshotRect.LineMouseDown())
        {
            return;
        }

        // If the press already started a move on the rectangle, _rectMouseDown is set and no new
        // selection begins.
        if (_rectMouseDown)
        {
            return;
        }

        _sceneMouseDown = true;
        _sceneStartPoint = e.GetPosition(BackCanvas);
        BeginScreenshotDrag();
    }

    private void Canvas_MouseMove(object sender, MouseEventArgs e)
    {
        if (_rectMouseDown)
        {
            _rectCurrentPoint = e.GetPosition(BackCanvas);
            var delta = _rectCurrentPoint - _rectStartPoint;
            var left = _rectStartLeft + delta.X;
            var top = _rectStartTop + delta.Y;
            // Clamps to the top and left first, then to the right and bottom. With an 800-wide
            // canvas and a 200-wide rect, start left 550 plus delta 100 gives 650, which is pulled
            // back to 600.
            if (top < 0)
            {
                top = 0;
            }

            if (left < 0)
            {
                left = 0;
            }

            if (left + _screenshotRect.Rect.Width > _screenSrc.Width)
            {
                left = _screenSrc.Width - _screenshotRect.Rect.Width;
            }

            if (top + _screenshotRect.Rect.Height > _screenSrc.Height)
            {
                top = _screenSrc.Height - _screenshotRect.Rect.Height;
            }

            _screenshotRect.UpdateRect(left, top);
        }

        if (_sceneMouseDown)
        {
            _sceneCurrentPoint = e.GetPosition(BackCanvas);
            // Absolute sizes plus the minimum corner let the drag go in any direction. Start
            // (100,100) to current (40,160) gives left 40, top 100, width 60, height 60.
            var width = Math.Abs(_sceneCurrentPoint.X - _sceneStartPoint.X);
            var height = Math.Abs(_sceneCurrentPoint.Y - _sceneStartPoint.Y);
            // The ratio is applied before left/top are taken from the minimum corner, so a
            // ratio-adjusted box always grows right and down from that corner.
            ApplyToolbarAspectRatio(ref width, ref height);
            var left = Math.Min(_sceneStartPoint.X, _sceneCurrentPoint.X);
            var top = Math.Min(_sceneStartPoint.Y, _sceneCurrentPoint.Y);
            _screenshotRect.UpdateRect(left, top, width, height);
        }
    }

    private void Canvas_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // The preview (tunnelling) event ends both kinds of drag even if a child element handles
        // the release.
        _sceneMouseDown = false;
        _rectMouseDown = false;
        EndScreenshotDrag();
    }

    private void ApplyToolbarAspectRatio(ref double width, ref double height)
    {
        // The buttons are checked in order and the first checked one wins; with none checked the
        // size is unchanged. Equal sides fall to the else branches. Here the larger side is copied
        // to the other.
        if (ScreenshotToolBar.B11.IsChecked == true)
        {
            if (width > height)
            {
                height = width; // Math.Max(width, height)
            }
            else
            {
                width = height; // Math.Max(width, height)
            }
        }
        else if (ScreenshotToolBar.B43.IsChecked == true)
        {
            // Wide boxes get height = width×3/4. Otherwise width = height×3/4, giving a portrait
            // box: 100×200 becomes 150×200.
            if (width > height)
            {
                height = width * 3 / 4;
            }
            else
            {
                width = height * 3 / 4;
            }
        }
        else if (ScreenshotToolBar.B169.IsChecked == true)
        {
            // 160×50 becomes 160×90, and 50×160 becomes 90×160.
            if (width > height)
            {
                height = width * 9 / 16;
            }
            else
            {
                width = height * 9 / 16;
            }
        }
    }

    /// <summary>
    /// 边缘拖拽：width 随鼠标变，height 须跟随比例（勿仅用 Max(width,height)，否则另一边无法变小）。
    /// </summary>
    private void ApplyToolbarAspectRatioForEdge(ref double width, ref double height, ScreenshotLineType edge)
    {
        // The dragged edge decides which side drives. Unlike ApplyToolbarAspectRatio, a top or
        // bottom edge derives width with the inverse ratio, so with B43 checked a height of 90
        // gives a width of 120. With no ratio button checked nothing changes.
        var isWidthEdge = edge == ScreenshotLineType.Left || edge == ScreenshotLineType.Right;
        switch (true)
        {
            case var _ when ScreenshotToolBar.B11.IsChecked == true:
                if (isWidthEdge)
                {
                    height = width;
                    break;
                }

                width = height;
                break;
            case var _ when ScreenshotToolBar.B43.IsChecked == true:
                if (isWidthEdge)
                {
                    height = width * 3 / 4;
                    break;
                }

                width = height * 4 / 3;
                break;
            case var _ when ScreenshotToolBar.B169.IsChecked == true:
                if (isWidthEdge)
                {
                    height = width * 9 / 16;
                    break;
                }

                width = height * 16 / 9;
                break;
        }
    }

    /// <summary>
    /// 工具栏比例变更后：按比例替换宽高，并整体缩小到画布内，保证四边都不越界。
    /// </summary>
    internal void FitRectAfterToolbarRatioChange(ref double left, ref double top, ref double width, ref double height)
    {
        // Non-positive sizes are left alone, which also avoids dividing by zero in the scale
        // below.
        if (width <= 0 || height <= 0)
        {
            return;
        }

        if (ScreenshotToolBar.B11.IsChecked == true || ScreenshotToolBar.B43.IsChecked == true ||
            ScreenshotToolBar.B169.IsChecked == true)
        {
            ApplyToolbarAspectRatio(ref width, ref height);
        }

        var canvasW = _screenSrc.Width;
        var canvasH = _screenSrc.Height;
        // One scale factor no greater than 1 shrinks both sides alike, keeping the ratio. A
        // 1000×750 box on an 800×600 canvas gets scale 0.8 and becomes 800×600.
        var scale = Math.Min(1.0, Math.Min(canvasW / width, canvasH / height));
        width *= scale;
        height *= scale;
        // After scaling the box fits the canvas, so pushing left/top back and then clamping at 0
        // keeps all four edges inside.
        if (left + width > canvasW)
        {
            left = canvasW - width;
        }

        if (top + height > canvasH)
        {
            top = canvasH - height;
        }

        if (left < 0)
        {
            left = 0;
        }

        if (top < 0)
        {
            top = 0;
        }
    }

    /// <summary>
    /// 比例区手柄拖拽时调用：确认工具栏已锁比例后，保持固定角锚点在框内并按比例设置尺寸。
    /// 若传入边缘手柄，则锁比例时由该边带动另一边（而非固定取宽或高）。
    /// </summary>
    internal void FitRectPreservingAnchor(
        ref double left,
        ref double top,
        ref double width,
        ref double height,
        ScreenshotResizeAnchorCorner anchor,
        ScreenshotLineType? resizingEdge = null)
    {
        if (width <= 0 || height <= 0)
        {
            return;
        }

        var ratioLocked = ScreenshotToolBar.B11.IsChecked == true ||
                          ScreenshotToolBar.B43.IsChecked == true ||
                          ScreenshotToolBar.B169.IsChecked == true;

        /* 1) 记下应被当作「固定角」的点（拖动前的边或角） */
        var ax = anchor == ScreenshotResizeAnchorCorner.TopLeft || anchor == ScreenshotResizeAnchorCorner.BottomLeft
            ? left
            : left + width;
        var ay = anchor == ScreenshotResizeAnchorCorner.TopLeft || anchor == ScreenshotResizeAnchorCorner.TopRight
            ? top
            : top + height;

        /* 2) 工具栏比例开启时：用鼠标刚改过的一边 + 比例 推另一边宽/高 */
        if (ratioLocked)
        {
            // Edge drags let the moved edge drive the ratio; corner drags use the longer side.
            if (resizingEdge.HasValue)
            {
                ApplyToolbarAspectRatioForEdge(ref width, ref height, resizingEdge.Value); // 边缘拖拽
            }
            else
            {
                ApplyToolbarAspectRatio(ref width, ref height); // 角拖拽：按长边取比例
            }
        }

        /* 3) 把框的左边、上边重排，使固定点仍落在与固定角对应的位置 */
        switch (anchor)
        {
            // Rebuilds left/top from the anchor and the new size, so the anchor corner keeps its
            // position.
            case ScreenshotResizeAnchorCorner.TopLeft:
                left = ax;
                top = ay;
                break;
            case ScreenshotResizeAnchorCorner.TopRight:
                left = ax - width;
                top = ay;
                break;
            case ScreenshotResizeAnchorCorner.BottomLeft:
                left = ax;
                top = ay - height;
                break;
            case ScreenshotResizeAnchorCorner.BottomRight:
                left = ax - width;
                top = ay - height;
                break;
        }

        var canvasW = _screenSrc.Width;
        var canvasH = _screenSrc.Height;

        /* 4) 宽高量限制在画布内，并处理「贴边」情况下重调边框 */
        switch (anchor)
        {
            /* 固定左上角：只收缩到右、下画布边界 */
            case ScreenshotResizeAnchorCorner.TopLeft:
            {
                // Each side is clamped between 10 and the room on the anchor's free side. The
                // clamps work per side, so one can change the ratio set above, and the minimum of
                // 10 wins over a smaller room.
                width = Math.Max(10.0, Math.Min(width, canvasW - left));
                height = Math.Max(10.0, Math.Min(height, canvasH - top));
                break;
            }
            case ScreenshotResizeAnchorCorner.TopRight:
            {
                // Width is limited by the room left of the anchor: with ax 300 and width 350,
                // width becomes 300 and left becomes 0.
                width = Math.Max(10.0, Math.Min(width, ax));
                height = Math.Max(10.0, Math.Min(height, canvasH - top));
                left = ax - width;
                break;
            }
            case ScreenshotResizeAnchorCorner.BottomLeft:
            {
                width = Math.Max(10.0, Math.Min(width, canvasW - ax));
                height = Math.Max(10.0, Math.Min(height, ay));
                top = ay - height;
                // This second clamp only shortens the box when ay lies beyond the canvas bottom,
                // because canvasH − top equals canvasH − ay + height.
                height = Math.Max(10.0, Math.Min(height, canvasH - top));
                top = ay - height;
                left = ax;
                break;
            }
            case ScreenshotResizeAnchorCorner.BottomRight:
            {
                width = Math.Max(10.0, Math.Min(width, ax));
                height = Math.Max(10.0, Math.Min(height, ay));
                left = ax - width;
                top = ay - height;
                // The second pass only bites when the anchor lies past the right or bottom canvas
                // edge. Left/top are then rebuilt from the anchor again.
                width = Math.Max(10.0, Math.Min(width, canvasW - left));
                height = Math.Max(10.0, Math.Min(height, canvasH - top));
                left = ax - width;
                top = ay - height;
                break;
            }
        }
    }

    internal static ScreenshotResizeAnchorCorner GetResizeAnchorForLine(ScreenshotLineType lineType)
    {
        // The side opposite the dragged edge stays fixed; for example, dragging Left keeps the
        // right edge and the top fixed. Unknown values fall back to TopLeft.
        switch (lineType)
        {
            case ScreenshotLineType.Left:
                return ScreenshotResizeAnchorCorner.TopRight;
            case ScreenshotLineType.Right:
                return ScreenshotResizeAnchorCorner.TopLeft;
            case ScreenshotLineType.Top:
                // 拖动上边时固定下边，只改上边，左右边不变，不会因 Max(宽,高) 把宽顶成与高一样大。
                return ScreenshotResizeAnchorCorner.BottomLeft;
            case ScreenshotLineType.Bottom:
                return ScreenshotResizeAnchorCorner.TopLeft;
            default:
                return ScreenshotResizeAnchorCorner.TopLeft;
        }
    }

    internal static ScreenshotResizeAnchorCorner GetResizeAnchorForCorner(ScreenshotCornerType cornerType)
    {
        // The diagonally opposite corner stays fixed. Unknown values fall back to TopLeft.
        switch (cornerType)
        {
            case ScreenshotCornerType.TopLeft:
                return ScreenshotResizeAnchorCorner.BottomRight;
            case ScreenshotCornerType.TopRight:
                return ScreenshotResizeAnchorCorner.BottomLeft;
            case ScreenshotCornerType.BottomRight:
                return ScreenshotResizeAnchorCorner.TopLeft;
            case ScreenshotCornerType.BottomLeft:
                return ScreenshotResizeAnchorCorner.TopRight;
            default:
                return ScreenshotResizeAnchorCorner.TopLeft;
        }
    }

    /// <summary>
    /// 已有选区时切换比例模式，以当前选区左上角重新计算比例框。
    /// </summary>
    internal void ApplyAspectRatioToExistingRect()
    {
        var rect = _screenshotRect.Rect;
        var left = Canvas.GetLeft(rect);
        var top = Canvas.GetTop(rect);
        var width = rect.Width;
        var height = rect.Height;
        if (width <= 0 || height <= 0)
        {
            return;
        }

        // With no ratio selected this returns early, so an unlocked box is not shrunk or moved.
        if (ScreenshotToolBar.B11.IsChecked != true && ScreenshotToolBar.B43.IsChecked != true &&
            ScreenshotToolBar.B169.IsChecked != true)
        {
            return;
        }

        // The new ratio may shrink the box or shift it back inside the canvas before it is
        // redrawn.
        FitRectAfterToolbarRatioChange(ref left, ref top, ref width, ref height);
        _screenshotRect.UpdateRect(left, top, width, height);
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter closes the dialog without saving a file.
            Close();
        }
    }

    #endregion 矩形截图

    #region 窗口选区

    internal void ScreenshotArea()
    {
        try
        {
            var rect = _screenshotRect.Rect;
            var left = Canvas.GetLeft(rect);
            var top = Canvas.GetTop(rect);
            // The region is widened by 2 on each axis. The toolbar position and the W/H text use
            // these widened values.
            var width = rect.Width + 2;
            var height = rect.Height + 2;

            using Mat darkMat0 = Mat.Zeros(_screenSrc.Size(), _screenSrc.Type());
            var darkMat = new Mat();
            Cv2.AddWeighted(_screenSrc, 0.5, darkMat0, 0, 0, darkMat);

            // Intersecting with the snapshot bounds keeps the ROI inside the Mat. On an 800-wide
            // canvas, a 20-wide selection at x=790 becomes a 10-wide region.
            var region = new Rect((int)left, (int)top, (int)width, (int)height) & new Rect(0, 0, _screenSrc.Width, _screenSrc.Height);

            using var darkMatRoi = new Mat(darkMat, region);
            using var screenSrcRoi = new Mat(_screenSrc, region);
            // Copies the undarkened pixels back, so only the selection appears at full brightness.
            screenSrcRoi.CopyTo(darkMatRoi);

            // darkMat is not in a using because the queued callback owns it and disposes it after
            // converting it to a bitmap.
            Dispatcher?.BeginInvoke(DispatcherPriority.Normal, () =>
            {
                BackImage.Source = darkMat.ToBitmapSource();
                darkMat.Dispose();
            });
            // Places the toolbar 2 units right of the selection and 6 below its widened bottom.
            MoveScreenshotToolBar(left + 2, top + height + 6);
            ScreenshotToolBar.WTextBlock.Text = ((int)width).ToString();
            ScreenshotToolBar.HTextBlock.Text = ((int)height).ToString();
        }
        catch
        {
        }
    }

    #endregion 窗口选区

    public void Screenshot()
    {
        var saveFileDialog = new WinForms.SaveFileDialog();
        saveFileDialog.Filter = "JPG (*.jpg)|*.jpg";
        saveFileDialog.FileName = DateTime.Now.ToString("yyyyMMddHHmmss");
        // Cancelling the file dialog does nothing and leaves this dialog open.
        if (saveFileDialog.ShowDialog() == WinForms.DialogResult.OK)
        {
            var rect = _screenshotRect.Rect;
            var left = Canvas.GetLeft(rect);
            var top = Canvas.GetTop(rect);
            var width = rect.Width;
            var height = rect.Height;
            // Unlike ScreenshotArea, this region is neither widened nor intersected, so the
            // rectangle must lie inside the snapshot or the Mat constructor throws.
            var region = new Rect((int)left, (int)top, (int)width, (int)height);
            using (var roi = new Mat(_screenSrc, region))
            {
                // PyrDown blurs and halves each side, rounding up: 401×300 becomes 201×150, and
                // applying it twice gives 101×75.
                if (ScreenshotToolBar.B12Out.IsChecked == true)
                {
                    // 缩小一半
                    Cv2.PyrDown(roi, roi);
                }
                else if (ScreenshotToolBar.B14Out.IsChecked == true)
                {
                    // 缩小1/4
                    Cv2.PyrDown(roi, roi);
                    Cv2.PyrDown(roi, roi);
                }

                // ImWrite picks the encoder from the file extension, which the filter normally
                // makes .jpg.
                roi.ImWrite(saveFileDialog.FileName);
                Close();
                HandyMessageBox.Show(null,
                    $"{System.Windows.Application.Current.FindResource("SS")}!");
            }
        }
    }
}
