/*
 * Lets the user preview a screenshot of a MapPage's slide view and save it. The saved image is
 * either the on-screen capture or, in DPI mode at nearest resolution level 0 or 1, a region
 * re-read from the slide and composited with the on-screen marks. Option handlers switch the page
 * model into screenshot mode, saving its flags once, then start an asynchronous refresh. A version
 * counter lets only the newest refresh update the preview, after which the flags are restored.
 * Scale ruler, navigation map, label image and Z-level panel are rendered separately and stacked
 * at fixed anchors. OpenCV compositing and file writing run on worker threads.
 */
using BruTile;
using CommunityToolkit.Mvvm.Messaging;
using Mapsui;
using Mapsui.UI.Wpf;
using Microsoft.Win32;
using NLog;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;
using OpenSlideSharp.BruTile;
using OpenSlideSharp.BruTile.CSPSlide;
using OpenSlideSharp.BruTile.DICOMSlide;
using OpenSlideSharp.BruTile.DPTSlide;
using OpenSlideSharp.BruTile.QptiffSlide;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Application = System.Windows.Application;
using ButtonBase = System.Windows.Controls.Primitives.ButtonBase;
using Color = Mapsui.Styles.Color;
using Point = Mapsui.Geometries.Point;
using Border = System.Windows.Controls.Border;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Cursors = System.Windows.Input.Cursors;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Image = System.Windows.Controls.Image;
using Line = System.Windows.Shapes.Line;
using Panel = System.Windows.Controls.Panel;
using Rectangle = System.Windows.Shapes.Rectangle;
using RenderTargetBitmap = System.Windows.Media.Imaging.RenderTargetBitmap;
using ToggleButton = System.Windows.Controls.Primitives.ToggleButton;
using Brushes = System.Windows.Media.Brushes;
using Brush = System.Windows.Media.Brush;
using MessageBox = System.Windows.MessageBox;
using Thickness = System.Windows.Thickness;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace d_Viewer;

/// <summary>
/// ScreenshotDialog.xaml 的交互逻辑
/// </summary>
/// <remarks>
/// 使用截图对话框,进行截图
/// 1.添加截图对话框
/// 2.截图
/// 3.保存图片
/// </remarks>
public partial class ScreenshotDialog
{
    /// <summary>
    /// Export DPI range accepted by TryParseExportDpi. At MaxExportDpi the full-resolution
    /// composite keeps its pixel size, and lower values shrink it proportionally in
    /// ResizeForExportDpi, so 1500 halves each side. DefaultExportDpi is the value out parameters
    /// hold when parsing fails.
    /// </summary>
    private const int MinExportDpi = 10;
    private const int MaxExportDpi = 3000;
    private const int DefaultExportDpi = 3000;
    /// <summary>
    /// Gray level above which FindBaseContentBounds treats a pixel as blank background. The next
    /// two constants set how many content pixels a row or column needs before it counts as slide
    /// content: at least 4, or 0.5% of the line length if that is larger.
    /// </summary>
    private const byte BaseModeWhiteThreshold = 248;
    private const double BaseModeMinimumLineContentRatio = 0.005;
    private const int BaseModeMinimumLineContentPixels = 4;
    /// <summary>
    /// Scale ruler placement in screen pixels. The margins are multiplied by the overlay scale, so
    /// a full-resolution export puts the ruler at the same relative place as the preview. The
    /// bottom margin of 0 puts bottom positions flush with the lower edge.
    /// </summary>
    private const int ScaleRuleOverlayHorizontalMargin = 20;
    private const int ScaleRuleOverlayTopMargin = 20;
    private const int ScaleRuleOverlayBottomMargin = 0;
    /// <summary>
    /// Padding around the ScaleRuleView inside its rendered bitmap. The bitmap width is the ruler's
    /// visible width plus both paddings, rounded up, and its height is fixed at
    /// ScaleRuleOverlayHeight.
    /// </summary>
    private const int ScaleRuleOverlayLeftPadding = 4;
    private const int ScaleRuleOverlayRightPadding = 72;
    private const int ScaleRuleOverlayHeight = 40;
    /// <summary>
    /// The navigation map bitmap is widened by this padding on each side of the preview image; the
    /// two margins below anchor it from the top-left corner.
    /// </summary>
    private const int NavigationMapOverlayHorizontalPadding = 60;
    private const int NavigationMapOverlayLeftMargin = 20;
    private const int NavigationMapOverlayTopMargin = 20;
    /// <summary>
    /// The label image overlay always has this width, and its height follows the source image's
    /// aspect ratio. It is anchored 20 pixels from the right and top edges.
    /// </summary>
    private const int LabelImageOverlayWidth = 140;
    private const int LabelImageOverlayRightMargin = 20;
    private const int LabelImageOverlayTopMargin = 20;
    /// <summary>
    /// Vertical gap, scaled like the margins, left between an overlay and the one it was pushed
    /// below by MoveBelowOverlaps.
    /// </summary>
    private const int ScreenshotOverlayGap = 12;
    /// <summary>
    /// Thresholds used when the DPI export capture has its background made transparent. Pixels
    /// count as background if they are nearly transparent, opaque and near-white, or opaque and
    /// within the tolerance of the neutral color detected on the image border.
    /// </summary>
    private const byte DpiOverlayWhiteThreshold = 245;
    private const byte DpiOverlayOpaqueThreshold = 240;
    private const byte DpiOverlayTransparentThreshold = 8;
    private const byte DpiOverlayNeutralTolerance = 18;
    private const byte DpiOverlayBackgroundTolerance = 22;
    private const byte DpiOverlayBackgroundBrightnessThreshold = 220;
    /// <summary>
    /// Polling step and cap while waiting for DPTSlide tiles: at most 3000 / 50 = 60 polls before
    /// the capture goes ahead with whatever is loaded.
    /// </summary>
    private const int SlideTileWaitDelayMilliseconds = 50;
    private const int SlideTileWaitMaxMilliseconds = 3000;
    /// <summary>
    /// The Z-level panel is rendered at a fixed 320x44 and anchored 220 pixels from the right edge.
    /// At 1:1 scale on an image W pixels wide it ends at W-220, while the label image spans W-160
    /// to W-20, so they sit side by side.
    /// </summary>
    private const int ZLevelOverlayWidth = 320;
    private const int ZLevelOverlayHeight = 44;
    private const int ZLevelOverlayRightMargin = 220;
    private const int ZLevelOverlayTopMargin = 20;

    /// <summary>
    /// Incremented for every scheduled refresh, every save refresh and on close. Each async refresh
    /// keeps its own value and stops at the next checkpoint once a newer one has started.
    /// </summary>
    private int _refreshVersion;
    /// <summary>
    /// Page model flags saved by ChangeSlidePageDisplayAndSaveState before its first change and
    /// written back by RestoreSlidePageDisplayState. _slidePageDisplayStateCaptured marks that a
    /// saved set is pending, so a second change does not overwrite the originals with values
    /// already altered for the screenshot.
    /// </summary>
    private bool _marksVisibleState;
    private bool _scaleRulerVisible;
    private bool _magnificationBarVisible;
    private bool _navigationMapVisible;
    private bool _labelImageVisible;
    private bool? _zLevelPanelVisible;
    private bool _suppressScreenshotOverlays;
    private bool _slidePageDisplayStateCaptured;
    /// <summary>
    /// Image shown in the preview and written by SaveBtn_Click. The full-resolution composite
    /// replaces it when that path runs.
    /// </summary>
    private BitmapSource _bitmapSource;
    /// <summary>
    /// Viewport capture taken with the tile layer hidden and a transparent map background. It is
    /// used only as the marks layer of a full-resolution export and is recaptured whenever DPI mode
    /// is prepared again.
    /// </summary>
    private BitmapSource _bitmapSourceForDpiExport;
    MapPage _mapPage;
    private bool _isSaving;
    /// <summary>
    /// Position used by both the preview and the export. It changes only through
    /// ScaleRulePositionButton_Click.
    /// </summary>
    private ScaleRulePosition _scaleRulePosition = ScaleRulePosition.BottomLeft;

    private enum ScaleRulePosition
    {
        // 标尺位置：左上
        TopLeft,
        // 标尺位置：中上
        TopCenter,
        // 标尺位置：右上
        TopRight,
        // 标尺位置：左下
        BottomLeft,
        // 标尺位置：中下
        BottomCenter,
        // 标尺位置：右下
        BottomRight,
    }

    /// <summary>
    /// Anchors for the navigation map, label image and Z-level overlays. Both are measured from the
    /// top edge, and the horizontal margin is taken from the left or right side accordingly.
    /// </summary>
    private enum ScreenshotOverlayPosition
    {
        TopLeft,
        TopRight,
    }

    /// <summary>
    /// 当前屏幕可视区域切片
    /// </summary>
    BitmapSource ViewportImage
    {
        // Renders the whole MapPage into a 96 DPI Pbgra32 bitmap sized to the window extent in
        // screen units. Each side is clamped to at least 1, so an empty or inverted extent still
        // yields a valid bitmap.
        get
        {
            // 获取地图控件及视口信息
            var mapControl = _mapPage.MainMap;
            var viewport = mapControl.Viewport;

            // 获取可视区域左上角和右下角的屏幕坐标
            var worldTopLeft = viewport.WorldToScreen(viewport.WindowExtent.TopLeft);
            var worldBottomRight = viewport.WorldToScreen(viewport.WindowExtent.BottomRight);

            // 刷新布局，确保所有视觉效果已经渲染
            _mapPage.UpdateLayout();

            // 计算截图的宽度和高度
            var viewportWidth = Math.Max(1, worldBottomRight.X - worldTopLeft.X);
            var viewportHeight = Math.Max(1, worldBottomRight.Y - worldTopLeft.Y);
            var renderWidth = Math.Max(1, (int)Math.Round(viewportWidth));
            var renderHeight = Math.Max(1, (int)Math.Round(viewportHeight));

            // 创建位图对象，用于存储渲染图像
            var renderTarget = new RenderTargetBitmap(renderWidth, renderHeight, 96, 96, PixelFormats.Pbgra32);
            // 将区域内的图像绘制到位图中
            renderTarget.Render(_mapPage);
            // A frozen bitmap can be read from the worker threads used for compositing and saving.
            if (renderTarget.CanFreeze)
            {
                renderTarget.Freeze();
            }

            return renderTarget;
        }
    }

    /// <summary>
    /// The data context is the page model's MainModel and is null if the page has no model. The
    /// rotation and Z-level options are set once here from the model's state at opening.
    /// </summary>
    public ScreenshotDialog(MapPage mapPage)
    {
        InitializeComponent();
        DataContext = mapPage.Model?.MainModel;
        _mapPage = mapPage;
        ConfigureBaseModeOptionForRotation();
        ConfigureZLevelOverlayOption();
    }

    /// <summary>
    /// The Z-level option is shown and pre-checked only for a DPTSlideBase source with more than
    /// one Z stack; otherwise it is collapsed and unchecked.
    /// </summary>
    private void ConfigureZLevelOverlayOption()
    {
        var hasPanel = IsZLevelPanelAvailable();
        LevelCheckBox.Visibility = hasPanel ? Visibility.Visible : Visibility.Collapsed;
        LevelCheckBox.IsChecked = hasPanel;
    }

    /// <summary>
    /// 旋转状态下，“底图区域”功能会导致显示内容尺寸与当前显示方向不匹配，因此隐藏该选项。
    /// </summary>
    private void ConfigureBaseModeOptionForRotation()
    {
        // Angles that normalize to 0 or 360 within 0.0001 count as unrotated and keep the option
        // available; a null model is treated as unrotated.
        var isRotated = _mapPage.Model != null && RequiresRotation(_mapPage.Model.MapRotateAngle);
        BaseModeCheckBox.Visibility = isRotated ? Visibility.Collapsed : Visibility.Visible;
        if (isRotated)
        {
            BaseModeCheckBox.IsChecked = false;
        }
    }

    /// <summary>
    /// Syncs the position buttons, puts the page into screenshot mode and schedules a
    /// screen-resolution preview. The page flags are restored once that refresh captures.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        UpdateScaleRulePositionButtons();
        ChangeSlidePageDisplayAndSaveState();
        ScheduleScreenshotRefresh(refreshDpiExportSource: false);
    }

    /// <summary>
    /// Fire-and-forget entry point for UI handlers. Taking a fresh version here makes any refresh
    /// still awaiting treat itself as stale.
    /// </summary>
    private async void ScheduleScreenshotRefresh(bool refreshDpiExportSource)
    {
        var refreshVersion = ++_refreshVersion;
        await RefreshScreenshotAsync(refreshDpiExportSource, refreshVersion);
    }

    /// <summary>
    /// Waits for pending DPT tiles, lets WPF render, and optionally captures the DPI overlay source
    /// while tiles are hidden. It then restores tile opacity, captures the preview and restores the
    /// page flags. After each await it returns without touching the preview if a newer refresh or a
    /// close has bumped the version; the newer refresh or OnClosed then restores the flags.
    /// </summary>
    private async Task RefreshScreenshotAsync(bool refreshDpiExportSource, int refreshVersion)
    {
        await WaitForSlideTilesAsync(refreshVersion);
        if (!IsCurrentRefresh(refreshVersion)) return;

        await WaitForRenderAsync();
        if (!IsCurrentRefresh(refreshVersion)) return;

        if (refreshDpiExportSource)
        {
            // The caller has set tile opacity to 0, so this capture holds only marks and
            // annotations over a transparent map background.
            UpdateDpiExportSource();

            // Tiles are shown again and rendered before the preview capture so the preview
            // displays the slide itself.
            _mapPage.Model.SlideTileLayer.Opacity = 1;
            await WaitForRenderAsync();
            if (!IsCurrentRefresh(refreshVersion)) return;
        }

        UpdateDisplay();
        // The page is in screenshot mode only while a refresh runs. Every handler therefore calls
        // ChangeSlidePageDisplayAndSaveState again before scheduling the next one.
        RestoreSlidePageDisplayState();
    }

    /// <summary>
    /// Awaiting an empty action queued at Render priority lets the dispatcher complete its pending
    /// render pass before the caller captures.
    /// </summary>
    private async Task WaitForRenderAsync()
    {
        ForceMapRender();
        await Dispatcher.InvokeAsync(() => { }, global::System.Windows.Threading.DispatcherPriority.Render);
        _mapPage.UpdateLayout();
    }

    /// <summary>
    /// Redraws the map control and re-runs layout after each step, so changed visibility flags and
    /// opacity take effect before RenderTargetBitmap reads the visual tree.
    /// </summary>
    private void ForceMapRender()
    {
        _mapPage.MainMap.RefreshGraphics();
        _mapPage.UpdateLayout();
        _mapPage.MainMap.ForceUpdate();
        _mapPage.UpdateLayout();
    }

    /// <summary>
    /// Only DPTSlideBase sources with a tile layer wait. The method requests data, then polls Busy
    /// every 50 ms until loading ends, the refresh goes stale, or 3000 ms pass. After a timeout the
    /// capture proceeds with the tiles already loaded.
    /// </summary>
    private async Task WaitForSlideTilesAsync(int refreshVersion)
    {
        if (_mapPage.Model?.SlideSource is not OpenSlideSharp.BruTile.DPTSlide.DPTSlideBase ||
            _mapPage.Model.SlideTileLayer == null)
        {
            return;
        }

        _mapPage.MainMap.RefreshData(ChangeType.Continuous);
        var waitedMilliseconds = 0;
        while (IsCurrentRefresh(refreshVersion) &&
               _mapPage.Model.SlideTileLayer.Busy &&
               waitedMilliseconds < SlideTileWaitMaxMilliseconds)
        {
            await Task.Delay(SlideTileWaitDelayMilliseconds);
            waitedMilliseconds += SlideTileWaitDelayMilliseconds;
        }

        if (IsCurrentRefresh(refreshVersion))
        {
            ForceMapRender();
            await Dispatcher.InvokeAsync(() => { }, global::System.Windows.Threading.DispatcherPriority.Render);
        }
    }

    /// <summary>
    /// A refresh is current only while no other refresh has been scheduled and the dialog has not
    /// closed.
    /// </summary>
    private bool IsCurrentRefresh(int refreshVersion)
    {
        return refreshVersion == _refreshVersion;
    }

    private void UpdateDpiExportSource()
    {
        _bitmapSourceForDpiExport = CaptureViewportImageForScreenshot(useTransparentMapBackground: true);
    }
    /// <summary>
    /// 更新图像
    /// </summary>
    private void UpdateDisplay()
    {
        // 获取图像
        _bitmapSource = ApplyBaseModeTrim(CaptureViewportImageForScreenshot());

        // 加载图像
        ScreenshotImage.Source = _bitmapSource;
    }

    /// <summary>
    /// Captures the viewport, hiding the map's own scale ruler when the dialog draws the ruler as
    /// an overlay, and optionally with a transparent map background. The finally block puts both
    /// back and renders again, so the page is restored even if the capture throws.
    /// </summary>
    private BitmapSource CaptureViewportImageForScreenshot(bool useTransparentMapBackground = false)
    {
        var originalMapBackColor = _mapPage.MainMap.Map.BackColor;
        var originalScaleRulerVisible = _mapPage.Model.ScaleRulerVisible;

        try
        {
            var needsRender = false;
            if (useTransparentMapBackground)
            {
                _mapPage.MainMap.Map.BackColor = Color.Transparent;
                needsRender = true;
            }

            // The live ruler is hidden because the ruler is redrawn as a separate overlay at the
            // chosen position, in the preview by ApplyBaseModeTrim and in exports through the
            // request.
            if (ShouldOverlayScaleRule())
            {
                _mapPage.Model.ScaleRulerVisible = false;
                needsRender = true;
            }

            if (needsRender)
            {
                ForceMapRender();
            }

            _mapPage.UpdateLayout();
            return ViewportImage;
        }
        finally
        {
            if (ShouldOverlayScaleRule())
            {
                _mapPage.Model.ScaleRulerVisible = originalScaleRulerVisible;
            }

            if (useTransparentMapBackground)
            {
                _mapPage.MainMap.Map.BackColor = originalMapBackColor;
            }

            ForceMapRender();
        }
    }

    /// <summary>
    /// 是否需要向截图叠加比例尺
    /// </summary>
    private bool ShouldOverlayScaleRule()
    {
        // Compares with true, so an unchecked or indeterminate box both mean no ruler overlay.
        return ScaleCheckBox.IsChecked == true;
    }

    private bool ShouldOverlayNavigationMap()
    {
        return NavigationMapCheckBox.IsChecked == true;
    }

    private bool ShouldOverlayLabelImage()
    {
        return LabelImageCheckBox.IsChecked == true;
    }

    /// <summary>
    /// 截图中是否叠加DYJ Z层切换器
    /// </summary>
    private bool ShouldOverlayZLevel()
    {
        // Needs both the checkbox and a multi-stack DPT slide, so a box left checked while
        // collapsed adds nothing.
        return LevelCheckBox.IsChecked == true && IsZLevelPanelAvailable();
    }

    private bool IsZLevelPanelAvailable()
    {
        // Pattern match and stack count together: any other source type or a single-stack DPT file
        // returns false.
        return _mapPage.Model?.SlideSource is OpenSlideSharp.BruTile.DPTSlide.DPTSlideBase dptSlide &&
               dptSlide.DptFile.ZStacks > 1;
    }

    /// <summary>
    /// Shared pattern of the option handlers. In DPI export mode they re-prepare the transparent
    /// overlay source; otherwise they refresh the screen-resolution preview.
    /// </summary>
    private void ScreenshotOverlayCheckBox_Click(object sender, RoutedEventArgs e)
    {
        if (DpiExport.IsChecked == true)
        {
            PrepareDpiExportSource();
            return;
        }

        ChangeSlidePageDisplayAndSaveState();
        ScheduleScreenshotRefresh(refreshDpiExportSource: false);
    }

    private void MarkCheckBox_Click(object sender, RoutedEventArgs e)
    {
        if (DpiExport.IsChecked == true)
        {
            PrepareDpiExportSource();
            return;
        }

        ChangeSlidePageDisplayAndSaveState();
        ScheduleScreenshotRefresh(refreshDpiExportSource: false);
    }

    /// <summary>
    /// The position selector's enabled state follows the ruler checkbox before the refresh starts.
    /// </summary>
    private void ScaleCheckBox_Click(object sender, RoutedEventArgs e)
    {
        UpdateScaleRulePositionButtons();
        if (DpiExport.IsChecked == true)
        {
            PrepareDpiExportSource();
            return;
        }

        ChangeSlidePageDisplayAndSaveState();
        ScheduleScreenshotRefresh(refreshDpiExportSource: false);
    }

    /// <summary>
    /// The button's Tag holds the enum member name. A click whose Tag does not parse only resyncs
    /// the buttons, so no toggle stays checked for a position that is not selected.
    /// </summary>
    private void ScaleRulePositionButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not ToggleButton { Tag: string tag } ||
            !Enum.TryParse(tag, out ScaleRulePosition position))
        {
            UpdateScaleRulePositionButtons();
            return;
        }

        _scaleRulePosition = position;
        UpdateScaleRulePositionButtons();

        if (DpiExport.IsChecked == true)
        {
            PrepareDpiExportSource();
            return;
        }

        ChangeSlidePageDisplayAndSaveState();
        ScheduleScreenshotRefresh(refreshDpiExportSource: false);
    }

    /// <summary>
    /// Makes the six toggle buttons act as one radio group by checking only the one matching
    /// _scaleRulePosition. The selector is disabled and dimmed to 45% opacity while the ruler is
    /// off.
    /// </summary>
    private void UpdateScaleRulePositionButtons()
    {
        var isScaleRuleEnabled = ScaleCheckBox.IsChecked == true;
        ScaleRulePositionSelector.IsEnabled = isScaleRuleEnabled;
        ScaleRulePositionSelector.Opacity = isScaleRuleEnabled ? 1 : 0.45;

        ScaleRulePositionTopLeftButton.IsChecked = _scaleRulePosition == ScaleRulePosition.TopLeft;
        ScaleRulePositionTopCenterButton.IsChecked = _scaleRulePosition == ScaleRulePosition.TopCenter;
        ScaleRulePositionTopRightButton.IsChecked = _scaleRulePosition == ScaleRulePosition.TopRight;
        ScaleRulePositionBottomLeftButton.IsChecked = _scaleRulePosition == ScaleRulePosition.BottomLeft;
        ScaleRulePositionBottomCenterButton.IsChecked = _scaleRulePosition == ScaleRulePosition.BottomCenter;
        ScaleRulePositionBottomRightButton.IsChecked = _scaleRulePosition == ScaleRulePosition.BottomRight;
    }

    /// <summary>
    /// Saves the model flags only on the first call since the last restore. It then hides the
    /// page's magnification bar, navigation map, label image, Z-level panel and previous/next
    /// buttons, and mirrors the marks and ruler checkboxes. Overlays chosen in the dialog are drawn
    /// separately, so the page's own are hidden during capture. IsChecked.Value needs both
    /// checkboxes to hold true or false.
    /// </summary>
    private void ChangeSlidePageDisplayAndSaveState()
    {
        if (!_slidePageDisplayStateCaptured)
        {
            _marksVisibleState = _mapPage.Model.MarksVisible;
            _scaleRulerVisible = _mapPage.Model.ScaleRulerVisible;
            _magnificationBarVisible = _mapPage.Model.MagnificationBarVisible;
            _navigationMapVisible = _mapPage.Model.NavigationMapVisible;
            _labelImageVisible = _mapPage.Model.LabelImageVisible;
            _zLevelPanelVisible = _mapPage.Model.ZLevelPanelVisible;
            _suppressScreenshotOverlays = _mapPage.Model.SuppressScreenshotOverlays;
            _slidePageDisplayStateCaptured = true;
        }

        _mapPage.Model.SuppressScreenshotOverlays = true;

        _mapPage.Model.MagnificationBarVisible = false;
        _mapPage.Model.NavigationMapVisible = false;
        _mapPage.Model.LabelImageVisible = false;
        _mapPage.Model.ZLevelPanelVisible = false;

        _mapPage.Model.PreviousNextBtnsVisible = false;
        _mapPage.Model.MarksVisible = MarkCheckBox.IsChecked.Value;
        _mapPage.Model.ScaleRulerVisible = ScaleCheckBox.IsChecked.Value;
    }

    /// <summary>
    /// Writes back the saved flags and re-enables the previous/next buttons, which are always set
    /// to visible rather than saved. Does nothing when no set is pending.
    /// </summary>
    private void RestoreSlidePageDisplayState()
    {
        if (!_slidePageDisplayStateCaptured) return;

        _mapPage.Model.MarksVisible = _marksVisibleState;
        _mapPage.Model.ScaleRulerVisible = _scaleRulerVisible;
        _mapPage.Model.MagnificationBarVisible = _magnificationBarVisible;
        _mapPage.Model.NavigationMapVisible = _navigationMapVisible;
        _mapPage.Model.LabelImageVisible = _labelImageVisible;
        _mapPage.Model.ZLevelPanelVisible = _zLevelPanelVisible;
        _mapPage.Model.SuppressScreenshotOverlays = _suppressScreenshotOverlays;
        _mapPage.Model.PreviousNextBtnsVisible = true;
        _slidePageDisplayStateCaptured = false;
    }

    /// <summary>
    /// Z level passed to DPTSlideBase.ReadRegion. The model's ZLevel is rounded with Math.Round's
    /// default to-even rule, so 2.5 gives 2 and 3.5 gives 4; other source types use 0.
    /// </summary>
    private int GetCurrentPrilavelZLevelForScreenshot()
    {
        if (_mapPage.Model?.SlideSource is not OpenSlideSharp.BruTile.DPTSlide.DPTSlideBase)
        {
            return 0;
        }

        return (int)Math.Round(_mapPage.Model.ZLevel);
    }

    /// <summary>
    /// Leaving DPI mode shows the tile layer again before the screen-resolution preview is
    /// refreshed.
    /// </summary>
    private void ScreenResolution_Click(object sender, RoutedEventArgs e)
    {
        // 切片图层opacity恢复为1，显示切片图像
        _mapPage.Model.SlideTileLayer.Opacity = 1f;

        ChangeSlidePageDisplayAndSaveState();
        ScheduleScreenshotRefresh(refreshDpiExportSource: false);
    }

    // 更改参数、更改缩放比例
    private void DpiExport_Click(object sender, RoutedEventArgs e)
    {
        // 截图，更新图像
        PrepareDpiExportSource();
    }

    /// <summary>
    /// Selection changes raised while the window is still initializing are ignored, because
    /// IsLoaded is false before the Loaded event.
    /// </summary>
    private void DpiComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded) return;
        PrepareDpiExportSource();
    }

    /// <summary>
    /// Opening the DPI list or focusing the box switches the dialog into DPI export mode and
    /// recaptures the overlay source.
    /// </summary>
    private void DpiComboBox_DropDownOpened(object sender, EventArgs e)
    {
        PrepareDpiExportSource();
    }

    private void DpiComboBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        PrepareDpiExportSource();
    }

    /// <summary>
    /// Normalizes valid text to the form "300DPI" when focus leaves; text that does not parse to
    /// 10-3000 is left as typed.
    /// </summary>
    private void DpiComboBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (TryGetSelectedExportDpi(out var dpi))
        {
            DpiComboBox.Text = FormatDpiText(dpi);
        }
    }

    /// <summary>
    /// In DPI mode the tiles are hidden again so the refresh recaptures the overlay source. The
    /// trim is applied to the preview in ApplyBaseModeTrim and to exports through TrimToBaseMode.
    /// </summary>
    private void BaseModeCheckBox_Click(object sender, RoutedEventArgs e)
    {
        ChangeSlidePageDisplayAndSaveState();

        if (DpiExport.IsChecked == true)
        {
            _mapPage.Model.SlideTileLayer.Opacity = 0;
            ScheduleScreenshotRefresh(refreshDpiExportSource: true);
        }
        else
        {
            ScheduleScreenshotRefresh(refreshDpiExportSource: false);
        }
    }

    /// <summary>
    /// Checks DpiExport, hides the tile layer and schedules a refresh that captures the transparent
    /// overlay source. RefreshScreenshotAsync sets opacity back to 1 once that capture is done.
    /// </summary>
    private void PrepareDpiExportSource()
    {
        DpiExport.IsChecked = true;
        _mapPage.Model.SlideTileLayer.Opacity = 0;
        ChangeSlidePageDisplayAndSaveState();

        ScheduleScreenshotRefresh(refreshDpiExportSource: true);
    }

    /// <summary>
    /// Awaited, unlike ScheduleScreenshotRefresh, so saving continues only after a fresh capture
    /// exists for the chosen mode. Screen resolution refreshes the preview only; DPI mode also
    /// recaptures the overlay source.
    /// </summary>
    private async Task RefreshScreenshotSourceForSaveAsync(bool screenResolution)
    {
        _mapPage.Model.SlideTileLayer.Opacity = screenResolution ? 1f : 0f;
        ChangeSlidePageDisplayAndSaveState();
        await RefreshScreenshotAsync(refreshDpiExportSource: !screenResolution, ++_refreshVersion);
    }

    /// <summary>
    /// Re-entry is blocked by _isSaving, and a page without a slide saves nothing. The DPI is read
    /// first so an invalid entry stops before the file dialog; at screen resolution the default
    /// value goes unused. Cancelling the file dialog closes the whole screenshot dialog.
    /// </summary>
    private async void SaveBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_isSaving) return;
        if (_mapPage.Model.SlideSource == null) return;
        var mainMap = _mapPage.MainMap;
        int exportDpi = DefaultExportDpi;
        if (ScreenResolution.IsChecked != true && !TryGetSelectedExportDpiOrNotify(out exportDpi))
        {
            return;
        }

        // 保存截图
        System.Windows.Forms.SaveFileDialog dialog = new()
        {
            Filter = @"JPG (*.jpg)|*.jpg|PNG (*.png)|*.png|TIF (*.tif)|*.tif",
            FilterIndex = JPGBtn.IsChecked == true ? 1 : PNGBtn.IsChecked == true ? 2 : 3,
            FileName = DateTime.Now.ToString("yyyyMMddHHmmss")
        };

        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
        {
            Close();
            return;
        }

        var progressMessages = CreateExportProgressMessages();
        var showProgress = false;
        var saved = false;
        // Set before the first await, so a second click during the refresh returns at the guard
        // above.
        _isSaving = true;
        try
        {
            await RefreshScreenshotSourceForSaveAsync(ScreenResolution.IsChecked == true);
            // 如果当前缩放级别接近最高分辨率级别，则需要重新读取目标区域的切片数据并完成截图
            if (ScreenResolution.IsChecked != true && BruTile.Utilities.GetNearestLevel(_mapPage.Model.SlideSource.Schema.Resolutions, mainMap.Viewport.Resolution) < 2)
            {
                showProgress = true;
                SetExportProcessing(true, 0, progressMessages.Preparing);
                // Yielding at Render priority lets the progress overlay appear before the request
                // is built on the UI thread.
                await global::System.Windows.Threading.Dispatcher.Yield(global::System.Windows.Threading.DispatcherPriority.Render);

                // Built on the UI thread because it reads controls and renders overlay bitmaps. A
                // null request ends the save without writing a file; the finally block still hides
                // progress and closes the dialog.
                var request = CreateHighResolutionScreenshotRequest(mainMap, progressMessages, exportDpi);
                if (request == null) return;

                // Progress created on the UI thread posts each report back to it, so
                // UpdateExportProgress can touch controls while the worker runs.
                var progress = new Progress<ExportProgressInfo>(UpdateExportProgress);
                // The worker gets only the request record, whose images are already encoded byte
                // arrays, so no WPF object crosses threads.
                var imageData = await Task.Run(() => BuildHighResolutionScreenshotData(request, progress));
                UpdateExportProgress(new ExportProgressInfo(96, progressMessages.Saving));
                // The encoded composite is decoded as 3-channel color and converted back to a
                // BitmapSource for preview and saving.
                using var img = Mat.FromImageData(imageData, ImreadModes.Color);
                _bitmapSource = img.ToBitmapSource();
                if (_bitmapSource.CanFreeze)
                {
                    _bitmapSource.Freeze();
                }

                ScreenshotImage.Source = _bitmapSource;
            }

            // No image exists when no capture has completed yet; nothing is written and the dialog
            // closes.
            if (_bitmapSource == null) return;

            if (showProgress)
            {
                UpdateExportProgress(new ExportProgressInfo(98, progressMessages.Saving));
            }

            // Freezing lets the worker thread read the bitmap during encoding.
            FreezeBitmapSourceForBackgroundSave(_bitmapSource);
            await Task.Run(() => SaveBitmapSource(_bitmapSource, dialog.FileName));

            saved = true;
        }
        catch (Exception ex)
        {
            // Any failure, including size and conversion checks thrown by the export path, is
            // shown as a message. The dialog still closes, and the success message appears only
            // when the file was written.
            HandyMessageBox.Show(null, ex.Message, FindString("Error", "Error"), MessageBoxButton.OK,
                MessageBoxImage.Error, MessageBoxResult.OK);
        }
        finally
        {
            if (showProgress)
            {
                SetExportProcessing(false, 0, string.Empty);
            }

            Close();
        }

        if (saved)
        {
            HandyMessageBox.Show(null, (string)Application.Current.FindResource("SS") + "!");
        }
    }

    private HighResolutionScreenshotRequest? CreateHighResolutionScreenshotRequest(MapControl mainMap,
        ExportProgressMessages progressMessages,
        int exportDpi)
    {
        // Converts the viewport extent from world units to slide pixels by dividing by mpp, with
        // world Y negated so it grows downward.
        var slideSource = _mapPage.Model.SlideSource;
        if (slideSource == null) return null;

        var mpp = GetMpp(slideSource);

        var angle = _mapPage.Model.MapRotateAngle;
        var extent = mainMap.Viewport.Extent;

        // 截图时临时取消旋转
        _mapPage.Model.MapRotateAngle = 0;

        try
        {
            // 当前截图窗口左上角对应的真实像素坐标
            var originalX = (long)(extent.TopLeft.X / mpp);
            // With extent top-left (500, -300) and mpp 0.25, the window starts at slide pixel
            // (2000, 1200).
            var originalY = (long)((-extent.TopLeft.Y) / mpp);

            // 当前截图窗口实际宽高
            var originalW = Math.Max(1L, (long)((extent.TopRight.X - extent.TopLeft.X) / mpp));
            var originalH = Math.Max(1L, (long)((extent.TopLeft.Y - extent.BottomLeft.Y) / mpp));

            // 计算旋转之前的临时画布
            var (canvasW, canvasH) = GetSourceCanvasSize(originalW, originalH, angle);

            // 当前截图窗口中心点
            var originalCenterX = originalX + originalW / 2.0;
            var originalCenterY = originalY + originalH / 2.0;

            // 临时画布左上角
            var canvasX = (long)Math.Floor(originalCenterX - canvasW / 2.0);
            var canvasY = (long)Math.Floor(originalCenterY - canvasH / 2.0);

            var (slideW, slideH) = GetSlidePixelSize(slideSource, mpp);

            // 计算图像交集区域
            var readX = Math.Max(0L, canvasX);
            var readY = Math.Max(0L, canvasY);
            var readR = Math.Min(slideW, canvasX + canvasW);
            var readB = Math.Min(slideH, canvasY + canvasH);

            var readW = Math.Max(0L, readR - readX);
            var readH = Math.Max(0L, readB - readY);

            var screenImageData = _bitmapSourceForDpiExport;
            // If no DPI source was captured yet, one is taken now with the tile layer as it
            // currently is.
            if (screenImageData == null)
            {
                UpdateDpiExportSource();
                screenImageData = _bitmapSourceForDpiExport;
            }

            if (screenImageData == null) return null;
            // The overlay is encoded after its edge-connected background is made transparent, so
            // only marks cover the slide pixels when merged.
            var overlayScreenImageData = EncodeDpiScreenOverlayToPng(screenImageData);
            var scaleRuleImageData = CreateScaleRuleImageData();
            var navigationMapImageData = CreateNavigationMapImageData();
            var labelImageData = CreateLabelImageData();
            var zLevelImageData = CreateZLevelImageData();

            // Every value the worker needs is copied into an immutable record, and overlays are
            // passed as PNG bytes to keep their alpha.
            return new HighResolutionScreenshotRequest(
                SlideSource: slideSource,
                Angle: angle,
                OriginalX: originalX,
                OriginalY: originalY,
                OriginalW: originalW,
                OriginalH: originalH,
                CanvasX: canvasX,
                CanvasY: canvasY,
                CanvasW: canvasW,
                CanvasH: canvasH,
                ReadX: readX,
                ReadY: readY,
                ReadW: readW,
                ReadH: readH,
                ReadOffsetX: readX - canvasX,
                ReadOffsetY: readY - canvasY,
                ScreenImageData: overlayScreenImageData,
                ScaleRuleImageData: scaleRuleImageData,
                ScaleRulePosition: _scaleRulePosition,
                NavigationMapImageData: navigationMapImageData,
                LabelImageData: labelImageData,
                ZLevelImageData: zLevelImageData,
                PrilavelZLevel: GetCurrentPrilavelZLevelForScreenshot(),
                ExportDpi: exportDpi,
                TrimToBaseMode: BaseModeCheckBox.IsChecked == true,
                ProgressMessages: progressMessages,
                UnsupportedMessage: FindString("ScreenshotExportUnsupported",
                    "当前切片格式不支持该分辨率导出，或未取到底图数据。"));
        }
        finally
        {
            // 恢复地图真实旋转角度
            _mapPage.Model.MapRotateAngle = angle;
        }
    }

    // 在非UI线程上完成截图数据的读取、旋转、裁剪与合成
    private static byte[] BuildHighResolutionScreenshotData(HighResolutionScreenshotRequest request,
        IProgress<ExportProgressInfo>? progress = null)
    {
        // Reads the canvas region and rotates it into an OriginalW x OriginalH frame if an angle
        // is set. It crops, scales the screen overlay to the same size, optionally trims both to
        // slide content, then merges them. It then adds the ruler, calls ProcessImage, adds the
        // anchored overlays and scales for DPI. The result is returned as Mat.ToBytes output,
        // which the caller decodes.
        ReportProgress(progress, 10, request.ProgressMessages.Reading);
        using var sourceRegion = ReadSlideRegion(request);
        // Only a null or empty Mat is reported as unsupported; a region outside the slide still
        // arrives as a white canvas.
        if (sourceRegion == null || sourceRegion.Empty())
        {
            throw new InvalidOperationException(request.UnsupportedMessage);
        }

        Mat? rotatedSourceRegion = null;
        try
        {
            var sourceForCrop = sourceRegion;
            if (RequiresRotation(request.Angle))
            {
                ReportProgress(progress, 35, request.ProgressMessages.Rotating);
                // GetRotationMatrix2D rotates by -Angle about the canvas center. Adding
                // OriginalW/2 - center.X and OriginalH/2 - center.Y moves that center to the
                // output center, so WarpAffine writes the window-sized frame directly. For the
                // 1171x1024 canvas and a 1000x600 window the added shift is (-85.5, -212).
                // Uncovered output pixels are filled white.
                var center = new Point2f(sourceRegion.Width / 2.0f, sourceRegion.Height / 2.0f);
                using var rotationMatrix = Cv2.GetRotationMatrix2D(center, -request.Angle, 1.0);
                rotationMatrix.Set(0, 2, rotationMatrix.At<double>(0, 2) + request.OriginalW / 2.0 - center.X);
                rotationMatrix.Set(1, 2, rotationMatrix.At<double>(1, 2) + request.OriginalH / 2.0 - center.Y);

                rotatedSourceRegion = new Mat();
                ValidateWarpAffineSize(sourceRegion, request.OriginalW, request.OriginalH);
                Cv2.WarpAffine(sourceRegion, rotatedSourceRegion, rotationMatrix,
                    new OpenCvSharp.Size(ToOpenCvSize(request.OriginalW, nameof(request.OriginalW)),
                        ToOpenCvSize(request.OriginalH, nameof(request.OriginalH))),
                    InterpolationFlags.Lanczos4, BorderTypes.Constant,
                    new global::OpenCvSharp.Scalar(255, 255, 255));
                sourceForCrop = rotatedSourceRegion;
            }

            // Progress skips to 45 when no rotation step ran.
            ReportProgress(progress, RequiresRotation(request.Angle) ? 65 : 45, request.ProgressMessages.Cropping);

            // 旋转后的裁剪偏移：以图像中心为中心点裁剪出原截图窗口大小的区域
            var cropLeft = (sourceForCrop.Width - request.OriginalW) / 2;
            var cropTop = (sourceForCrop.Height - request.OriginalH) / 2;

            using var croppedSourceRegion = sourceForCrop[new global::OpenCvSharp.Rect(
                (int)cropLeft,
                (int)cropTop,
                ToOpenCvSize(request.OriginalW, nameof(request.OriginalW)),
                ToOpenCvSize(request.OriginalH, nameof(request.OriginalH)))];
            // Unchanged mode keeps the PNG's alpha channel. The capture's own size is recorded
            // before resizing, because it sets the overlay scale below.
            using var screenOverlay = Mat.FromImageData(request.ScreenImageData, ImreadModes.Unchanged);

            var screenOverlayWidth = screenOverlay.Width;
            var screenOverlayHeight = screenOverlay.Height;
            // Stretches the screen capture to full-resolution size so the marks line up with slide
            // pixels. For example, a 500x300 capture over a 1000x600 window is scaled by 2.
            Cv2.Resize(screenOverlay, screenOverlay,
                new OpenCvSharp.Size(ToOpenCvSize(request.OriginalW, nameof(request.OriginalW)),
                    ToOpenCvSize(request.OriginalH, nameof(request.OriginalH))), 0, 0, InterpolationFlags.Lanczos4);

            var sourceForMerge = croppedSourceRegion;
            var overlayForMerge = screenOverlay;
            Mat? trimmedSource = null;
            Mat? trimmedOverlay = null;
            try
            {
                // The trim rectangle comes from the slide pixels and is cut from both images with
                // the same rectangle, which works because they were given equal sizes above. A
                // rectangle covering the whole image leaves both untouched.
                if (request.TrimToBaseMode)
                {
                    var trimRect = FindBaseContentBounds(croppedSourceRegion);
                    if (!IsFullImageBounds(trimRect, croppedSourceRegion.Width, croppedSourceRegion.Height))
                    {
                        trimmedSource = new Mat(croppedSourceRegion, trimRect);
                        trimmedOverlay = new Mat(screenOverlay, trimRect);
                        sourceForMerge = trimmedSource;
                        overlayForMerge = trimmedOverlay;
                    }
                }

                ReportProgress(progress, 85, request.ProgressMessages.Merging);
                var finalImg = MergeSlideAndScreenOverlay(sourceForMerge, overlayForMerge);
                try
                {
                    // Slide pixels per screen pixel. A 4000-pixel-wide window over an 800-pixel
                    // capture gives 5, so the ruler's 40-pixel height and its margins grow
                    // fivefold.
                    var scaleX = (double)request.OriginalW / screenOverlayWidth;
                    var scaleY = (double)request.OriginalH / screenOverlayHeight;
                    // The ruler is merged before ProcessImage and the other overlays after it, so
                    // whatever ProcessImage does is not applied to those overlays.
                    var scaleRuleBounds = AddScaleRuleOverlay(finalImg, request.ScaleRuleImageData, request.ScaleRulePosition,
                        scaleX, scaleY);
                    request.SlideSource.ProcessImage(ref finalImg, 0);
                    // Stacking order: the Z-level panel avoids the ruler, the navigation map
                    // avoids the ruler and Z panel, and the label image avoids all three. A null
                    // bounds entry, for an overlay that was not drawn, is ignored.
                    var zLevelBounds = AddAnchoredOverlay(finalImg, request.ZLevelImageData,
                        ScreenshotOverlayPosition.TopRight,
                        ZLevelOverlayRightMargin, ZLevelOverlayTopMargin, scaleX, scaleY, scaleRuleBounds);
                    var navigationMapBounds = AddAnchoredOverlay(finalImg, request.NavigationMapImageData,
                        ScreenshotOverlayPosition.TopLeft,
                        NavigationMapOverlayLeftMargin, NavigationMapOverlayTopMargin, scaleX, scaleY, scaleRuleBounds,
                        zLevelBounds);
                    AddAnchoredOverlay(finalImg, request.LabelImageData, ScreenshotOverlayPosition.TopRight,
                        LabelImageOverlayRightMargin,
                        LabelImageOverlayTopMargin, scaleX, scaleY, scaleRuleBounds, zLevelBounds, navigationMapBounds);

                    // At the maximum DPI the composite keeps its full pixel size; any lower value
                    // is downscaled first.
                    if (request.ExportDpi < MaxExportDpi)
                    {
                        using var resized = ResizeForExportDpi(finalImg, request.ExportDpi);
                        return resized.ToBytes();
                    }

                    return finalImg.ToBytes();
                }
                finally
                {
                    finalImg.Dispose();
                }
            }
            finally
            {
                trimmedSource?.Dispose();
                trimmedOverlay?.Dispose();
            }
        }
        finally
        {
            rotatedSourceRegion?.Dispose();
        }
    }

    private static Mat ResizeForExportDpi(Mat source, int exportDpi)
    {
        // Clamps the DPI to 10-3000 and scales by DPI / 3000. At 300 DPI the scale is 0.1, so
        // 20000x12000 becomes 2000x1200; each side is at least 1. Area interpolation averages
        // source pixels when shrinking.
        var scale = Math.Max(MinExportDpi, Math.Min(MaxExportDpi, exportDpi)) / (double)MaxExportDpi;
        var width = Math.Max(1, (int)Math.Round(source.Width * scale));
        var height = Math.Max(1, (int)Math.Round(source.Height * scale));
        var resized = new Mat();
        Cv2.Resize(source, resized, new OpenCvSharp.Size(width, height), 0, 0, InterpolationFlags.Area);
        return resized;
    }

    private static Mat MergeSlideAndScreenOverlay(Mat slideSource, Mat screenOverlay)
    {
        // The clone keeps the slide Mat intact; an empty overlay returns the plain copy.
        var merged = slideSource.Clone();
        if (screenOverlay.Empty())
        {
            return merged;
        }

        // Overlays with an alpha channel, such as the transparent DPI capture, are alpha blended
        // at the origin.
        if (screenOverlay.Channels() >= 4)
        {
            AlphaBlendOverlay(merged, screenOverlay, 0, 0);
            return merged;
        }

        // Without alpha, overlay pixels with all channels at 230 or above count as background.
        // They are zeroed in the overlay, which is modified in place, and all other pixels are
        // zeroed in the slide copy. Adding the two then takes each output pixel from exactly one
        // source.
        using var backgroundMask = new Mat();
        Cv2.InRange(screenOverlay, new global::OpenCvSharp.Scalar(230, 230, 230), new global::OpenCvSharp.Scalar(255, 255, 255),
            backgroundMask);
        screenOverlay.SetTo(new global::OpenCvSharp.Scalar(0, 0, 0), backgroundMask);

        Cv2.BitwiseNot(backgroundMask, backgroundMask);
        merged.SetTo(new global::OpenCvSharp.Scalar(0, 0, 0), backgroundMask);
        Cv2.Add(merged, screenOverlay, merged);
        return merged;
    }

    private static OverlayBounds? AddScaleRuleOverlay(Mat destination, byte[]? scaleRuleImageData,
        ScaleRulePosition position, double scaleX, double scaleY)
    {
        // Returns null, drawing nothing, when there is no ruler data, no destination, or a
        // non-positive scale; later overlays then have nothing to avoid.
        if (scaleRuleImageData == null || destination.Empty() || scaleX <= 0 || scaleY <= 0) return null;

        using var rawOverlay = Mat.FromImageData(scaleRuleImageData, ImreadModes.Unchanged);
        if (rawOverlay.Empty()) return null;

        // The ruler bitmap is scaled by the same factors as the screen overlay, and the resize is
        // skipped when the rounded size is unchanged.
        var overlayWidth = Math.Max(1, (int)Math.Round(rawOverlay.Width * scaleX));
        var overlayHeight = Math.Max(1, (int)Math.Round(rawOverlay.Height * scaleY));
        Mat? resizedOverlay = null;
        var overlay = rawOverlay;
        try
        {
            if (overlayWidth != rawOverlay.Width || overlayHeight != rawOverlay.Height)
            {
                resizedOverlay = new Mat();
                Cv2.Resize(rawOverlay, resizedOverlay, new OpenCvSharp.Size(overlayWidth, overlayHeight), 0, 0,
                    InterpolationFlags.Lanczos4);
                overlay = resizedOverlay;
            }

            var bounds = GetScaleRuleOverlayBounds(destination.Width, destination.Height, overlay.Width,
                overlay.Height, position, scaleX, scaleY);
            // Bounds are returned so later overlays can be pushed below the ruler.
            AlphaBlendOverlay(destination, overlay, bounds.Left, bounds.Top);
            return bounds;
        }
        finally
        {
            resizedOverlay?.Dispose();
        }
    }

    private static OverlayBounds? AddAnchoredOverlay(Mat destination, byte[]? overlayImageData,
        ScreenshotOverlayPosition position, int horizontalMargin, int topMargin, double scaleX, double scaleY,
        params OverlayBounds?[] avoidBounds)
    {
        // Same flow as AddScaleRuleOverlay, except placement uses a top anchor and moves the
        // overlay below any of the given bounds it would overlap.
        if (overlayImageData == null || destination.Empty() || scaleX <= 0 || scaleY <= 0) return null;

        using var rawOverlay = Mat.FromImageData(overlayImageData, ImreadModes.Unchanged);
        if (rawOverlay.Empty()) return null;

        var overlayWidth = Math.Max(1, (int)Math.Round(rawOverlay.Width * scaleX));
        var overlayHeight = Math.Max(1, (int)Math.Round(rawOverlay.Height * scaleY));
        Mat? resizedOverlay = null;
        var overlay = rawOverlay;
        try
        {
            if (overlayWidth != rawOverlay.Width || overlayHeight != rawOverlay.Height)
            {
                resizedOverlay = new Mat();
                Cv2.Resize(rawOverlay, resizedOverlay, new OpenCvSharp.Size(overlayWidth, overlayHeight), 0, 0,
                    InterpolationFlags.Lanczos4);
                overlay = resizedOverlay;
            }

            var bounds = GetAnchoredOverlayBounds(destination.Width, destination.Height, overlay.Width, overlay.Height,
                position, horizontalMargin, topMargin, scaleX, scaleY, avoidBounds);
            AlphaBlendOverlay(destination, overlay, bounds.Left, bounds.Top);
            return bounds;
        }
        finally
        {
            resizedOverlay?.Dispose();
        }
    }

    private static void AlphaBlendOverlay(Mat destination, Mat overlay, int left, int top)
    {
        // A placement starting at or past the right or bottom edge draws nothing.
        if (destination.Empty() || overlay.Empty() || left >= destination.Width || top >= destination.Height) return;

        // Clips the overlay to the part that fits. A 200-wide overlay placed at x = 900 on a
        // 1000-wide image blends only its left 100 columns.
        var width = Math.Min(overlay.Width, destination.Width - left);
        var height = Math.Min(overlay.Height, destination.Height - top);
        if (width <= 0 || height <= 0) return;

        // The ROIs share memory with their parents, so writing into destinationRoi changes
        // destination in place.
        using var overlayRoi = new Mat(overlay, new global::OpenCvSharp.Rect(0, 0, width, height));
        using var destinationRoi = new Mat(destination, new global::OpenCvSharp.Rect(left, top, width, height));
        // Overlays without alpha, or destinations with fewer than 3 channels, are copied over the
        // area unblended.
        if (overlayRoi.Channels() < 4 || destinationRoi.Channels() < 3)
        {
            overlayRoi.CopyTo(destinationRoi);
            return;
        }

        using var overlayBgr = new Mat();
        Cv2.CvtColor(overlayRoi, overlayBgr, ColorConversionCodes.BGRA2BGR);
        var overlayChannels = Cv2.Split(overlayBgr);
        var destinationChannels = Cv2.Split(destinationRoi);

        try
        {
            using var alpha = new Mat();
            Cv2.ExtractChannel(overlayRoi, alpha, 3);

            using var alphaFloat = new Mat();
            // Per channel the result is overlay × a + destination × (1 − a) in float, with a =
            // alpha / 255. At alpha 128 (a ≈ 0.502), black over white gives about 127.
            alpha.ConvertTo(alphaFloat, MatType.CV_32FC1, 1.0 / 255.0);
            using var oneMinusAlpha = new Mat(alphaFloat.Size(), alphaFloat.Type(), Scalar.All(1));
            Cv2.Subtract(oneMinusAlpha, alphaFloat, oneMinusAlpha);

            for (var channel = 0; channel < 3; channel++)
            {
                using var overlayFloat = new Mat();
                using var destinationFloat = new Mat();
                using var blendedFloat = new Mat();

                overlayChannels[channel].ConvertTo(overlayFloat, MatType.CV_32FC1);
                destinationChannels[channel].ConvertTo(destinationFloat, MatType.CV_32FC1);
                Cv2.Multiply(overlayFloat, alphaFloat, overlayFloat);
                Cv2.Multiply(destinationFloat, oneMinusAlpha, destinationFloat);
                Cv2.Add(overlayFloat, destinationFloat, blendedFloat);
                blendedFloat.ConvertTo(destinationChannels[channel], destinationChannels[channel].Type());
            }

            // Merging the blended channels into destinationRoi writes them back into the
            // destination image.
            Cv2.Merge(destinationChannels, destinationRoi);
        }
        finally
        {
            // Split returns new Mats for each channel, and they are disposed here even if blending
            // throws.
            foreach (var channel in overlayChannels)
            {
                channel.Dispose();
            }

            foreach (var channel in destinationChannels)
            {
                channel.Dispose();
            }
        }
    }

    private static int GetScaleRuleOverlayLeft(int imageWidth, int overlayWidth, ScaleRulePosition position,
        double scaleX)
    {
        // An overlay at least as wide as the image is placed at 0.
        if (imageWidth <= overlayWidth) return 0;

        // On a 1000-wide image with a 200-wide ruler at scale 1: right positions give 1000 − 200 −
        // 20 = 780, center gives 400, and left gives min(20, 800) = 20.
        return position switch
        {
            ScaleRulePosition.TopCenter or ScaleRulePosition.BottomCenter => Math.Max(0, (imageWidth - overlayWidth) / 2),
            ScaleRulePosition.TopRight or ScaleRulePosition.BottomRight => Math.Max(0,
                imageWidth - overlayWidth - GetScaledScaleRuleMargin(ScaleRuleOverlayHorizontalMargin, scaleX)),
            _ => Math.Min(GetScaledScaleRuleMargin(ScaleRuleOverlayHorizontalMargin, scaleX),
                imageWidth - overlayWidth)
        };
    }

    private static OverlayBounds GetScaleRuleOverlayBounds(int imageWidth, int imageHeight, int overlayWidth,
        int overlayHeight, ScaleRulePosition position, double scaleX, double scaleY)
    {
        var left = GetScaleRuleOverlayLeft(imageWidth, overlayWidth, position, scaleX);
        var top = GetScaleRuleOverlayTop(imageHeight, overlayHeight, position, scaleY);
        return new OverlayBounds(left, top, overlayWidth, overlayHeight);
    }

    private static int GetScaleRuleOverlayTop(int imageHeight, int overlayHeight, ScaleRulePosition position,
        double scaleY)
    {
        // An overlay at least as tall as the image is placed at 0.
        if (imageHeight <= overlayHeight) return 0;

        // Top positions use the scaled 20-pixel margin. Bottom positions use the 0 margin, so a
        // 40-high ruler on a 600-high image sits at 560.
        return position is ScaleRulePosition.TopLeft or ScaleRulePosition.TopCenter or ScaleRulePosition.TopRight
            ? Math.Min(GetScaledScaleRuleMargin(ScaleRuleOverlayTopMargin, scaleY), imageHeight - overlayHeight)
            : Math.Max(0, imageHeight - overlayHeight - GetScaledScaleRuleMargin(ScaleRuleOverlayBottomMargin, scaleY));
    }

    private static int GetScaledScaleRuleMargin(int margin, double scale)
    {
        // Rounds the scaled margin and never returns a negative value; at scale 2.5, 20 becomes
        // 50.
        return Math.Max(0, (int)Math.Round(margin * scale));
    }

    private static int GetScaledOverlayGap(double scale)
    {
        // The 12-pixel gap scaled like the margins; at scale 5 it is 60 pixels.
        return Math.Max(0, (int)Math.Round(ScreenshotOverlayGap * scale));
    }

    private static int GetAnchoredOverlayLeft(int imageWidth, int overlayWidth, ScreenshotOverlayPosition position,
        int horizontalMargin, double scaleX)
    {
        // An overlay at least as wide as the image is placed at 0.
        if (imageWidth <= overlayWidth) return 0;

        // TopRight measures the margin from the right edge, and TopLeft from the left but never
        // past the last position that still fits.
        var margin = Math.Max(0, (int)Math.Round(horizontalMargin * scaleX));
        return position == ScreenshotOverlayPosition.TopRight
            ? Math.Max(0, imageWidth - overlayWidth - margin)
            : Math.Min(margin, imageWidth - overlayWidth);
    }

    private static int GetAnchoredOverlayTop(int imageHeight, int overlayHeight, int topMargin, double scaleY)
    {
        if (imageHeight <= overlayHeight) return 0;

        // Scaled margin, limited so the overlay still fits vertically.
        return Math.Min(Math.Max(0, (int)Math.Round(topMargin * scaleY)), imageHeight - overlayHeight);
    }

    private static OverlayBounds GetAnchoredOverlayBounds(int imageWidth, int imageHeight, int overlayWidth,
        int overlayHeight, ScreenshotOverlayPosition position, int horizontalMargin, int topMargin, double scaleX,
        double scaleY, params OverlayBounds?[] avoidBounds)
    {
        var left = GetAnchoredOverlayLeft(imageWidth, overlayWidth, position, horizontalMargin, scaleX);
        var top = GetAnchoredOverlayTop(imageHeight, overlayHeight, topMargin, scaleY);
        return MoveBelowOverlaps(new OverlayBounds(left, top, overlayWidth, overlayHeight), imageHeight,
            scaleY, avoidBounds);
    }

    private static OverlayBounds MoveBelowOverlaps(OverlayBounds bounds, int imageHeight, double scaleY,
        params OverlayBounds?[] avoidBounds)
    {
        // Repeats passes until no move happens. Each intersecting box moves the overlay's top to
        // that box's bottom plus the scaled gap, limited so the overlay stays inside the image.
        // Tops only move down, so the loop ends; if the limit stops a move, an overlap can remain.
        // For example, a ruler spanning 20 to 60 pushes a label starting at 20 down to 72.
        var current = bounds;
        var changed = true;
        while (changed)
        {
            changed = false;
            foreach (var avoidBound in avoidBounds)
            {
                if (avoidBound == null || !current.Intersects(avoidBound)) continue;

                var top = Math.Min(Math.Max(0, imageHeight - current.Height),
                    avoidBound.Bottom + GetScaledOverlayGap(scaleY));
                if (top != current.Top)
                {
                    current = current with { Top = top };
                    changed = true;
                }
            }
        }

        return current;
    }

    private BitmapSource ApplyBaseModeTrim(BitmapSource source)
    {
        // Null passes through unchanged.
        if (source == null) return source;
        var result = source;

        if (BaseModeCheckBox.IsChecked == true)
        {
            // The trim is computed from a separate tiles-only capture and cropped with a
            // CroppedBitmap. The preview therefore shows the same area a base-mode export keeps.
            var trimRect = GetBaseModeTrimBounds(source);
            if (trimRect.HasValue && !IsFullImageBounds(trimRect.Value, source.PixelWidth, source.PixelHeight))
            {
                var croppedSource = new CroppedBitmap(source,
                    new global::System.Windows.Int32Rect(trimRect.Value.X, trimRect.Value.Y,
                        trimRect.Value.Width, trimRect.Value.Height));
                if (croppedSource.CanFreeze)
                {
                    croppedSource.Freeze();
                }

                result = croppedSource;
            }
        }

        // Overlays are rendered and placed after trimming, so their anchors are relative to the
        // trimmed image.
        var naviMapSource = RenderNavigationMapOverlay();
        var labelImageSource = RenderLabelImageOverlay();
        var zLevelSource = RenderZLevelOverlay();
        OverlayBounds? scaleRuleBounds = null;
        if (ShouldOverlayScaleRule())
        {
            // The ruler is drawn first at 1:1 scale, and its bounds feed the overlap avoidance of
            // the overlays drawn after it.
            result = AddScaleRuleOverlayToBitmap(result, out scaleRuleBounds);
        }

        result = AddScreenshotOverlaysToBitmap(result, naviMapSource, labelImageSource, zLevelSource, scaleRuleBounds);
        return result;
    }

    private byte[]? CreateScaleRuleImageData()
    {
        // These encoders return null when the option is off or nothing could be rendered; the
        // worker then skips that overlay. PNG keeps the alpha channel across the thread boundary.
        if (!ShouldOverlayScaleRule()) return null;

        var scaleRuleSource = RenderScaleRuleOverlay();
        return scaleRuleSource == null ? null : EncodeBitmapSourceToPng(scaleRuleSource);
    }

    private byte[]? CreateNavigationMapImageData()
    {
        if (!ShouldOverlayNavigationMap()) return null;

        var navigationMapSource = RenderNavigationMapOverlay();
        return navigationMapSource == null ? null : EncodeBitmapSourceToPng(navigationMapSource);
    }

    private byte[]? CreateLabelImageData()
    {
        if (!ShouldOverlayLabelImage()) return null;

        var labelImageSource = RenderLabelImageOverlay();
        return labelImageSource == null ? null : EncodeBitmapSourceToPng(labelImageSource);
    }

    private byte[]? CreateZLevelImageData()
    {
        if (!ShouldOverlayZLevel()) return null;

        var zLevelSource = RenderZLevelOverlay();
        return zLevelSource == null ? null : EncodeBitmapSourceToPng(zLevelSource);
    }

    private BitmapSource AddScaleRuleOverlayToBitmap(BitmapSource source, out OverlayBounds? scaleRuleBounds)
    {
        scaleRuleBounds = null;
        var scaleRuleSource = RenderScaleRuleOverlay();
        if (scaleRuleSource == null) return source;

        // Uses scale 1 because the preview overlays are drawn at screen size.
        scaleRuleBounds = GetScaleRuleOverlayBounds(source.PixelWidth, source.PixelHeight, scaleRuleSource.PixelWidth,
            scaleRuleSource.PixelHeight, _scaleRulePosition, 1, 1);

        // Draws the source and then the ruler into a DrawingVisual and renders that at the source
        // size and DPI, producing a new frozen bitmap rather than changing the source.
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            context.DrawImage(source, new global::System.Windows.Rect(0, 0, source.PixelWidth, source.PixelHeight));
            context.DrawImage(scaleRuleSource,
                new global::System.Windows.Rect(scaleRuleBounds.Left, scaleRuleBounds.Top,
                    scaleRuleSource.PixelWidth, scaleRuleSource.PixelHeight));
        }

        var result = new RenderTargetBitmap(source.PixelWidth, source.PixelHeight, source.DpiX, source.DpiY,
            PixelFormats.Pbgra32);
        result.Render(visual);
        if (result.CanFreeze)
        {
            result.Freeze();
        }

        return result;
    }

    private BitmapSource AddScreenshotOverlaysToBitmap(BitmapSource source,
        BitmapSource? navigationMapOverlay,
        BitmapSource? labelImageOverlay,
        BitmapSource? zLevelOverlay,
        OverlayBounds? scaleRuleBounds)
    {
        // Returns the source itself when none of the three overlays is present.
        if (navigationMapOverlay == null && labelImageOverlay == null && zLevelOverlay == null)
        {
            return source;
        }

        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            context.DrawImage(source, new global::System.Windows.Rect(0, 0, source.PixelWidth, source.PixelHeight));
            // Same stacking as the export: Z panel, then navigation map, then label image, each
            // avoiding everything placed before it.
            var zLevelBounds = DrawAnchoredOverlay(context, source, zLevelOverlay, ScreenshotOverlayPosition.TopRight,
                ZLevelOverlayRightMargin, ZLevelOverlayTopMargin, scaleRuleBounds);
            var navigationMapBounds = DrawAnchoredOverlay(context, source, navigationMapOverlay,
                ScreenshotOverlayPosition.TopLeft,
                NavigationMapOverlayLeftMargin, NavigationMapOverlayTopMargin, scaleRuleBounds, zLevelBounds);
            DrawAnchoredOverlay(context, source, labelImageOverlay, ScreenshotOverlayPosition.TopRight,
                LabelImageOverlayRightMargin, LabelImageOverlayTopMargin, scaleRuleBounds, zLevelBounds,
                navigationMapBounds);
        }

        var result = new RenderTargetBitmap(source.PixelWidth, source.PixelHeight, source.DpiX, source.DpiY,
            PixelFormats.Pbgra32);
        result.Render(visual);
        if (result.CanFreeze)
        {
            result.Freeze();
        }

        return result;
    }

    private static OverlayBounds? DrawAnchoredOverlay(DrawingContext context, BitmapSource source,
        BitmapSource? overlay, ScreenshotOverlayPosition position,
        int horizontalMargin, int topMargin, params OverlayBounds?[] avoidBounds)
    {
        // A null overlay draws nothing and returns null, which later calls ignore.
        if (overlay == null) return null;

        var bounds = GetAnchoredOverlayBounds(source.PixelWidth, source.PixelHeight, overlay.PixelWidth,
            overlay.PixelHeight, position, horizontalMargin, topMargin, 1, 1, avoidBounds);
        context.DrawImage(overlay, new global::System.Windows.Rect(bounds.Left, bounds.Top,
            overlay.PixelWidth, overlay.PixelHeight));
        return bounds;
    }

    /// <summary>
    /// Rectangle in destination pixels. Intersects is strict, so a box ending at 60 and one
    /// starting at 60 do not overlap.
    /// </summary>
    private sealed record OverlayBounds(int Left, int Top, int Width, int Height)
    {
        public int Right => Left + Width;
        public int Bottom => Top + Height;

        public bool Intersects(OverlayBounds other)
        {
            return Left < other.Right && Right > other.Left && Top < other.Bottom && Bottom > other.Top;
        }
    }

    private BitmapSource? RenderScaleRuleOverlay()
    {
        var model = _mapPage.Model;
        // Returns null without a model or when the ruler's visible width is NaN, infinite or not
        // positive.
        if (model == null) return null;

        var visibleWidth = model.ScaleRuleModel.ScaleRuleWidth;
        if (double.IsNaN(visibleWidth) || double.IsInfinity(visibleWidth) || visibleWidth <= 0) return null;

        // A visible width of 150.3 gives ceil(150.3 + 4 + 72) = 227 pixels.
        var width = Math.Max(1, (int)Math.Ceiling(visibleWidth + ScaleRuleOverlayLeftPadding + ScaleRuleOverlayRightPadding));
        var height = ScaleRuleOverlayHeight;

        // The off-screen container takes the page model as data context, so the ScaleRuleView
        // shows the same scale and width as the live ruler.
        var container = new Grid
        {
            Width = width,
            Height = height,
            Background = Brushes.Transparent,
            ClipToBounds = false,
            DataContext = model
        };
        container.Children.Add(new ScaleRuleView
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(ScaleRuleOverlayLeftPadding, 0, 0, 0)
        });

        var measureSize = new global::System.Windows.Size(width, height);
        // The element is not in a visual tree, so it is measured, arranged and laid out by hand
        // before rendering.
        container.Measure(measureSize);
        container.Arrange(new global::System.Windows.Rect(measureSize));
        container.UpdateLayout();

        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(container);
        if (bitmap.CanFreeze)
        {
            bitmap.Freeze();
        }

        return bitmap;
    }

    private BitmapSource? RenderNavigationMapOverlay()
    {
        var model = _mapPage.Model;
        // Needs the option, a preview image and both navigation map sizes; otherwise no overlay.
        if (!ShouldOverlayNavigationMap() || model == null || model.PreviewImage == null
            || !model.NavigationMapWidth.HasValue || !model.NavigationMapHeight.HasValue)
        {
            return null;
        }

        // A 200x150 navigation map gives a 320x150 bordered overlay, with the map centered by the
        // 60-pixel side margins.
        var width = Math.Max(1, (int)Math.Ceiling(model.NavigationMapWidth.Value));
        var height = Math.Max(1, (int)Math.Ceiling(model.NavigationMapHeight.Value));
        var overlayWidth = width + NavigationMapOverlayHorizontalPadding * 2;
        var overlayHeight = height;
        var container = new Border
        {
            Width = overlayWidth,
            Height = overlayHeight,
            Background = FindBrush("GlassColor", Brushes.Transparent),
            BorderBrush = FindBrush("LightBorderColor", Brushes.Transparent),
            BorderThickness = new Thickness(1),
            CornerRadius = new global::System.Windows.CornerRadius(8),
            ClipToBounds = true,
            Child = CreateNavigationMapOverlayCanvas(model, width, height)
        };
        container.Child.SetValue(FrameworkElement.MarginProperty,
            new Thickness(NavigationMapOverlayHorizontalPadding, 0, NavigationMapOverlayHorizontalPadding, 0));

        return RenderElementToBitmap(container, overlayWidth, overlayHeight);
    }

    /// <summary>
    /// Rebuilds the navigation map from model values: the preview image stretched to the map size,
    /// the red viewport rectangle, and four red lines.
    /// </summary>
    private Canvas CreateNavigationMapOverlayCanvas(MapPageViewModel model, int width, int height)
    {
        var canvas = new Canvas
        {
            Width = width,
            Height = height,
            ClipToBounds = true,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top
        };

        canvas.Children.Add(new Image
        {
            Width = width,
            Height = height,
            Source = model.PreviewImage,
            Stretch = global::System.Windows.Media.Stretch.Fill
        });

        AddNavigationRectangle(canvas, model);
        // Each line runs from the rectangle toward one map edge: left edge, top edge, right edge
        // at NavigationMapWidth, and bottom edge at NavigationMapHeight.
        AddNavigationLine(canvas, 0, model.NaviLeftLineY, model.NaviLeftLineX2, model.NaviLeftLineY);
        AddNavigationLine(canvas, model.NaviTopLineX, 0, model.NaviTopLineX, model.NaviTopLineY2);
        AddNavigationLine(canvas, model.NaviRightLineX1, model.NaviRightLineY, model.NavigationMapWidth,
            model.NaviRightLineY);
        AddNavigationLine(canvas, model.NaviBottomLineX, model.NaviBottomLineY1, model.NaviBottomLineX,
            model.NavigationMapHeight);

        return canvas;
    }

    private static void AddNavigationRectangle(Canvas canvas, MapPageViewModel model)
    {
        // The rectangle is skipped when any model value is null, NaN or infinite.
        if (!TryGetFinite(model.NaviRectWidth, out var width) ||
            !TryGetFinite(model.NaviRectHeight, out var height) ||
            !TryGetFinite(model.NaviRectLeft, out var left) ||
            !TryGetFinite(model.NaviRectTop, out var top))
        {
            return;
        }

        var rectangle = new Rectangle
        {
            Width = width,
            Height = height,
            Stroke = Brushes.Red,
            StrokeThickness = 1
        };

        Canvas.SetLeft(rectangle, left);
        Canvas.SetTop(rectangle, top);
        canvas.Children.Add(rectangle);
    }

    private static void AddNavigationLine(Canvas canvas, double? x1, double? y1, double? x2, double? y2)
    {
        // A line with any missing or non-finite coordinate is skipped, leaving the other lines in
        // place.
        if (!TryGetFinite(x1, out var lineX1) ||
            !TryGetFinite(y1, out var lineY1) ||
            !TryGetFinite(x2, out var lineX2) ||
            !TryGetFinite(y2, out var lineY2))
        {
            return;
        }

        canvas.Children.Add(new Line
        {
            X1 = lineX1,
            Y1 = lineY1,
            X2 = lineX2,
            Y2 = lineY2,
            Stroke = Brushes.Red,
            StrokeThickness = 1
        });
    }

    private BitmapSource? RenderLabelImageOverlay()
    {
        var model = _mapPage.Model;
        if (!ShouldOverlayLabelImage() || model == null) return null;

        // The macro image is used when present; otherwise the label image.
        var source = model.MacroImage ?? model.LabelImage;
        if (source == null || source.PixelWidth <= 0 || source.PixelHeight <= 0) return null;

        var overlayWidth = LabelImageOverlayWidth;
        // The height follows the source aspect ratio. A 600x300 source gives round(140 × 300 /
        // 600) = 70, and the minimum is 1.
        var overlayHeight = Math.Max(1, (int)Math.Round(overlayWidth * source.Height / source.Width));
        var container = new Border
        {
            Width = overlayWidth,
            Height = overlayHeight,
            Background = FindBrush("GlassColor", Brushes.Transparent),
            BorderBrush = FindBrush("LightBorderColor", Brushes.Transparent),
            BorderThickness = new Thickness(1),
            CornerRadius = new global::System.Windows.CornerRadius(8),
            ClipToBounds = true,
            Child = new Image
            {
                Source = source,
                Stretch = global::System.Windows.Media.Stretch.Uniform,
                Width = overlayWidth,
                Height = overlayHeight
            }
        };

        return RenderElementToBitmap(container, overlayWidth, overlayHeight);
    }

    private BitmapSource? RenderZLevelOverlay()
    {
        var model = _mapPage.Model;
        if (!ShouldOverlayZLevel() || model == null) return null;

        // The panel is not hit-testable and is bound to the page model, so it shows the current Z
        // level at the fixed overlay size.
        return RenderElementToBitmap(new ZLevelPanelView
        {
            DataContext = model,
            IsHitTestVisible = false
        }, ZLevelOverlayWidth, ZLevelOverlayHeight);
    }

    private static BitmapSource? RenderElementToBitmap(FrameworkElement element, int pixelWidth, int pixelHeight)
    {
        // Measures, arranges and renders the detached element at 96 DPI, so one layout unit equals
        // one bitmap pixel.
        var size = new global::System.Windows.Size(pixelWidth, pixelHeight);
        element.Measure(size);
        element.Arrange(new global::System.Windows.Rect(size));
        element.UpdateLayout();

        var bitmap = new RenderTargetBitmap(pixelWidth, pixelHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(element);
        if (bitmap.CanFreeze)
        {
            bitmap.Freeze();
        }

        return bitmap;
    }

    private static bool TryGetFinite(double? value, out double result)
    {
        // Null yields 0 and false; NaN and infinities also return false.
        result = value ?? 0;
        return value.HasValue && !double.IsNaN(result) && !double.IsInfinity(result);
    }

    private static Brush FindBrush(string key, Brush fallback)
    {
        return Application.Current.TryFindResource(key) as Brush ?? fallback;
    }

    private global::OpenCvSharp.Rect? GetBaseModeTrimBounds(BitmapSource targetSource)
    {
        // Captures the viewport with only the slide tiles visible and finds the content rectangle
        // in that capture. The rectangle is scaled to the target when the two sizes differ.
        var baseSource = CaptureBaseViewportImageForTrim();
        if (baseSource == null) return null;

        using var baseMat = Mat.FromImageData(EncodeBitmapSourceToPng(baseSource), ImreadModes.Color);
        var cvRect = FindBaseContentBounds(baseMat);
        if (baseSource.PixelWidth == targetSource.PixelWidth && baseSource.PixelHeight == targetSource.PixelHeight)
        {
            return cvRect;
        }

        // With a base of 800x600, a target of 400x300 and a rectangle of (100, 50, 600, 500), the
        // scaled rectangle is (50, 25, 300, 250). Edges round outward, and the result is clamped
        // to the target.
        var scaleX = (double)targetSource.PixelWidth / baseSource.PixelWidth;
        var scaleY = (double)targetSource.PixelHeight / baseSource.PixelHeight;

        var scaledRect = new global::OpenCvSharp.Rect(
            (int)Math.Floor(cvRect.X * scaleX),
            (int)Math.Floor(cvRect.Y * scaleY),
            Math.Max(1, (int)Math.Ceiling(cvRect.Width * scaleX)),
            Math.Max(1, (int)Math.Ceiling(cvRect.Height * scaleY)));

        scaledRect = ClampImageBounds(scaledRect, targetSource.PixelWidth, targetSource.PixelHeight);
        return scaledRect;
    }

    private BitmapSource? CaptureBaseViewportImageForTrim()
    {
        // Saves the flags and opacity it changes, shows the tiles and hides marks, ruler and the
        // page overlays. The finally block restores them and renders, so the page is unchanged
        // even if capture fails.
        var originalMarksVisible = _mapPage.Model.MarksVisible;
        var originalScaleRulerVisible = _mapPage.Model.ScaleRulerVisible;
        var originalMagnificationBarVisible = _mapPage.Model.MagnificationBarVisible;
        var originalNavigationMapVisible = _mapPage.Model.NavigationMapVisible;
        var originalLabelImageVisible = _mapPage.Model.LabelImageVisible;
        var originalSuppressScreenshotOverlays = _mapPage.Model.SuppressScreenshotOverlays;
        var originalTileOpacity = _mapPage.Model.SlideTileLayer.Opacity;

        try
        {
            _mapPage.Model.SlideTileLayer.Opacity = 1;
            _mapPage.Model.MarksVisible = false;
            _mapPage.Model.ScaleRulerVisible = false;
            _mapPage.Model.MagnificationBarVisible = false;
            _mapPage.Model.NavigationMapVisible = false;
            _mapPage.Model.LabelImageVisible = false;
            _mapPage.Model.SuppressScreenshotOverlays = true;
            ForceMapRender();
            return ViewportImage;
        }
        finally
        {
            _mapPage.Model.MarksVisible = originalMarksVisible;
            _mapPage.Model.ScaleRulerVisible = originalScaleRulerVisible;
            _mapPage.Model.MagnificationBarVisible = originalMagnificationBarVisible;
            _mapPage.Model.NavigationMapVisible = originalNavigationMapVisible;
            _mapPage.Model.LabelImageVisible = originalLabelImageVisible;
            _mapPage.Model.SuppressScreenshotOverlays = originalSuppressScreenshotOverlays;
            _mapPage.Model.SlideTileLayer.Opacity = originalTileOpacity;
            ForceMapRender();
        }
    }

    private static global::OpenCvSharp.Rect FindBaseContentBounds(Mat source)
    {
        // An empty source returns a 1x1 rectangle at the origin.
        if (source.Empty()) return new global::OpenCvSharp.Rect(0, 0, 1, 1);

        using var gray = new Mat();
        if (source.Channels() == 1)
        {
            source.CopyTo(gray);
        }
        else if (source.Channels() == 4)
        {
            Cv2.CvtColor(source, gray, ColorConversionCodes.BGRA2GRAY);
        }
        else
        {
            Cv2.CvtColor(source, gray, ColorConversionCodes.BGR2GRAY);
        }

        using var contentMask = new Mat();
        // BinaryInv marks pixels with gray value 248 or less as 255 (content) and brighter pixels
        // as 0.
        Cv2.Threshold(gray, contentMask, BaseModeWhiteThreshold, 255, ThresholdTypes.BinaryInv);
        // Bounds from rows and columns with enough content come first, so a few isolated dark
        // pixels do not widen the trim.
        var denseBounds = FindDenseContentBounds(contentMask);
        if (denseBounds.HasValue) return denseBounds.Value;

        using var nonZeroPoints = new Mat();
        // If no line is dense enough, the bounding box of any content pixel is used; a mask with
        // no content returns the full image, which means no trim.
        Cv2.FindNonZero(contentMask, nonZeroPoints);
        if (nonZeroPoints.Empty()) return new global::OpenCvSharp.Rect(0, 0, source.Width, source.Height);

        var rect = Cv2.BoundingRect(nonZeroPoints);
        return ClampImageBounds(rect, source.Width, source.Height);
    }

    private static global::OpenCvSharp.Rect? FindDenseContentBounds(Mat contentMask)
    {
        using var rowContentCounts = new Mat();
        using var columnContentCounts = new Mat();
        // Reducing to a single column sums each row, and reducing to a single row sums each
        // column. Sums are in units of 255 because mask pixels are 0 or 255.
        Cv2.Reduce(contentMask, rowContentCounts, ReduceDimension.Column, ReduceTypes.Sum, MatType.CV_32SC1.Value);
        Cv2.Reduce(contentMask, columnContentCounts, ReduceDimension.Row, ReduceTypes.Sum, MatType.CV_32SC1.Value);

        // A row needs at least max(4, ceil(width × 0.005)) content pixels; for a 2000-pixel width
        // that is 10.
        var minimumRowContentPixels = Math.Max(BaseModeMinimumLineContentPixels,
            (int)Math.Ceiling(contentMask.Width * BaseModeMinimumLineContentRatio));
        var minimumColumnContentPixels = Math.Max(BaseModeMinimumLineContentPixels,
            (int)Math.Ceiling(contentMask.Height * BaseModeMinimumLineContentRatio));

        var top = FindFirstDenseLine(rowContentCounts, contentMask.Height, minimumRowContentPixels, forward: true);
        var bottom = FindFirstDenseLine(rowContentCounts, contentMask.Height, minimumRowContentPixels, forward: false);
        var left = FindFirstDenseLine(columnContentCounts, contentMask.Width, minimumColumnContentPixels, forward: true);
        var right = FindFirstDenseLine(columnContentCounts, contentMask.Width, minimumColumnContentPixels, forward: false);

        // Null when no row or column qualifies, letting the caller fall back to the plain bounding
        // box.
        if (top < 0 || bottom < top || left < 0 || right < left)
        {
            return null;
        }

        return ClampImageBounds(new global::OpenCvSharp.Rect(left, top, right - left + 1, bottom - top + 1),
            contentMask.Width, contentMask.Height);
    }

    private static int FindFirstDenseLine(Mat sums, int length, int minContentPixels, bool forward)
    {
        // Scans from the start or the end and returns the first index meeting the minimum, or -1
        // if none does.
        var start = forward ? 0 : length - 1;
        var end = forward ? length : -1;
        var step = forward ? 1 : -1;
        for (var index = start; index != end; index += step)
        {
            // sums is either a height x 1 column or a 1 x width row; comparing its row count with
            // the length picks the matching indexing. Dividing by 255 turns the sum into a pixel
            // count.
            var contentPixels = (sums.Rows == length ? sums.At<int>(index, 0) : sums.At<int>(0, index)) / 255;
            if (contentPixels >= minContentPixels) return index;
        }

        return -1;
    }

    private static bool IsFullImageBounds(global::OpenCvSharp.Rect bounds, int imageWidth, int imageHeight)
    {
        // True when the rectangle covers the whole image, meaning trimming would change nothing.
        return bounds.X <= 0 && bounds.Y <= 0 && bounds.Width >= imageWidth && bounds.Height >= imageHeight;
    }

    private static global::OpenCvSharp.Rect ClampImageBounds(global::OpenCvSharp.Rect bounds, int imageWidth,
        int imageHeight)
    {
        // Keeps the result at least 1x1 and inside the image. (-5, 10, 50, 1000) in a 40x100 image
        // becomes (0, 10, 40, 90).
        var left = Math.Max(0, Math.Min(bounds.X, imageWidth - 1));
        var top = Math.Max(0, Math.Min(bounds.Y, imageHeight - 1));
        var right = Math.Max(left + 1, Math.Min(bounds.X + bounds.Width, imageWidth));
        var bottom = Math.Max(top + 1, Math.Min(bounds.Y + bounds.Height, imageHeight));
        return new global::OpenCvSharp.Rect(left, top, right - left, bottom - top);
    }

    private static Mat ReadSlideRegion(HighResolutionScreenshotRequest request)
    {
        var canvasWidth = ToOpenCvSize(request.CanvasW, nameof(request.CanvasW));
        var canvasHeight = ToOpenCvSize(request.CanvasH, nameof(request.CanvasH));
        // The canvas starts white so parts outside the slide or unread stay white. With nothing to
        // read it is returned as is.
        var region = new Mat(canvasHeight, canvasWidth, MatType.CV_8UC3, new global::OpenCvSharp.Scalar(255, 255, 255));
        if (request.ReadW <= 0 || request.ReadH <= 0) return region;

        Mat? valid = null;
        try
        {
            valid = ReadValidSlideRegion(request);
            if (valid == null || valid.Empty()) return region;

            // The read may return a different size than requested; the copy uses the smaller of
            // the two and is further limited to fit the canvas from its offset.
            var validWidth = Math.Min(valid.Width, ToOpenCvSize(request.ReadW, nameof(request.ReadW)));
            var validHeight = Math.Min(valid.Height, ToOpenCvSize(request.ReadH, nameof(request.ReadH)));
            var offsetX = ToOpenCvOffset(request.ReadOffsetX, nameof(request.ReadOffsetX));
            var offsetY = ToOpenCvOffset(request.ReadOffsetY, nameof(request.ReadOffsetY));

            if (validWidth <= 0 || validHeight <= 0 || offsetX >= canvasWidth || offsetY >= canvasHeight)
            {
                return region;
            }

            validWidth = Math.Min(validWidth, canvasWidth - offsetX);
            validHeight = Math.Min(validHeight, canvasHeight - offsetY);

            using var validRoi = valid[new global::OpenCvSharp.Rect(0, 0, validWidth, validHeight)];
            using var regionRoi = region[new global::OpenCvSharp.Rect(offsetX, offsetY, validWidth, validHeight)];
            validRoi.CopyTo(regionRoi);
            return region;
        }
        catch
        {
            region.Dispose();
            throw;
        }
        finally
        {
            valid?.Dispose();
        }
    }

    private static Mat? ReadValidSlideRegion(HighResolutionScreenshotRequest request)
    {
        // Dispatches on the source type. DPT, CSP and DICOM take int coordinates cast from the
        // long values, and the DPT read also takes the Z level; any other type returns null,
        // leaving the canvas white.
        switch (request.SlideSource)
        {
            case OpenSlideBase os:
            {
                var spaceWidth = ToOpenCvSize(request.ReadW, nameof(request.ReadW));
                var spaceHeight = ToOpenCvSize(request.ReadH, nameof(request.ReadH));
                // The OpenSlide read returns raw bytes, passed to ImageUtil.GetJpeg with 4
                // channels and a row stride of width × 4; its output is decoded into a Mat.
                var osJpegData = os.ReadRegion(0, request.ReadX, request.ReadY, request.ReadW, request.ReadH);
                if (osJpegData == null) return null;

                var osMagin = spaceWidth * 4;
                var data = ImageUtil.GetJpeg(osJpegData, 4, osMagin, spaceWidth, spaceHeight, spaceWidth,
                    spaceHeight);
                return Mat.FromImageData(data);
            }

            case DPTSlideBase dptBase:
            {
                return dptBase.ReadRegion((int)request.ReadX, (int)request.ReadY, (int)request.ReadW,
                    (int)request.ReadH, 0, out _, out _, request.PrilavelZLevel);
            }

            case CSPSlideBase cspBase:
            {
                return cspBase.ReadRegion((int)request.ReadX, (int)request.ReadY, (int)request.ReadW,
                    (int)request.ReadH, 0, out _, out _);
            }

            case DICOMSlideBase dicomBase:
            {
                return dicomBase.ReadRegion((int)request.ReadX, (int)request.ReadY, (int)request.ReadW,
                    (int)request.ReadH, 0, out _, out _);
            }

            case QptiffSlideBase qptiff:
            {
                return qptiff.ReadRegion(request.ReadX, request.ReadY, request.ReadW, request.ReadH);
            }

            default:
                return null;
        }
    }

    /// <summary>
    /// 计算旋转前需要读取的临时画布尺寸
    /// </summary>
    /// <returns>(width:旋转后填充了空白区域的宽度, height:旋转后填充了空白区域的高度)</returns>
    private static (long, long) GetSourceCanvasSize(long outputW, long outputH, double angle)
    {
        if (!RequiresRotation(angle))
        {
            return (outputW, outputH);
        }

        // For 30 degrees and a 1000x600 window, cos ≈ 0.866 and sin = 0.5. The width is
        // ceil(866.03 + 300) + 4 = 1171 and the height is ceil(500 + 519.62) + 4 = 1024. checked
        // makes an overflowing size throw instead of wrapping.
        var rad = angle * Math.PI / 180.0;
        var cos = Math.Abs(Math.Cos(rad));
        var sin = Math.Abs(Math.Sin(rad));
        // 旋转后的外接矩形向上取整，并额外预留4个像素
        var sourceW = checked((long)Math.Ceiling(outputW * cos + outputH * sin) + 4);
        var sourceH = checked((long)Math.Ceiling(outputW * sin + outputH * cos) + 4);

        return (Math.Max(1, sourceW), Math.Max(1, sourceH));
    }

    private static double NormalizeAngle(double angle)
    {
        // Maps any angle into [0, 360): -90 becomes 270 and 725 becomes 5.
        var normalized = angle % 360;
        return normalized < 0 ? normalized + 360 : normalized;
    }

    private static bool RequiresRotation(double angle)
    {
        var normalized = NormalizeAngle(angle);
        // Angles within 0.0001 of 0 or 360 after normalizing count as unrotated.
        return normalized > 0.0001 && Math.Abs(normalized - 360.0) > 0.0001;
    }

    private static void ValidateWarpAffineSize(Mat source, long outputW, long outputH)
    {
        // Sizes above 32766 on either side of the source or output are rejected before WarpAffine
        // is called, with a message giving both sizes.
        if (source.Width > 32766 || source.Height > 32766 || outputW > 32766 || outputH > 32766)
        {
            throw new InvalidOperationException(
                $"Rotated screenshot is too large for OpenCV: source {source.Width}x{source.Height}, output {outputW}x{outputH}.");
        }
    }

    private static (long Width, long Height) GetSlidePixelSize(SlideSourceBase slideSource, double mpp)
    {
        // OpenSlide, DPT and Qptiff sources report their own pixel size. Other sources derive it
        // from the schema extent divided by mpp, rounded up and at least 1.
        if (slideSource is OpenSlideBase openSlide)
        {
            return (openSlide.SlideImage.Dimensions.Width, openSlide.SlideImage.Dimensions.Height);
        }

        if (slideSource is DPTSlideBase dptSlide)
        {
            return (dptSlide.WSIWidth, dptSlide.WSIHeight);
        }

        if (slideSource is QptiffSlideBase qptiffSlide)
        {
            return (qptiffSlide.QptiffSlide.Width, qptiffSlide.QptiffSlide.Height);
        }

        return (Math.Max(1L, (long)Math.Ceiling(slideSource.Schema.Extent.Width / mpp)),
            Math.Max(1L, (long)Math.Ceiling(slideSource.Schema.Extent.Height / mpp)));
    }

    private static int ToOpenCvSize(long value, string name)
    {
        // Accepts only 1 to int.MaxValue, so zero, negative or overflowing sizes throw before
        // reaching OpenCV.
        if (value <= 0 || value > int.MaxValue)
        {
            throw new InvalidOperationException($"Invalid screenshot {name}: {value}");
        }

        return (int)value;
    }

    private static int ToOpenCvOffset(long value, string name)
    {
        // Offsets may be 0 but not negative or above int.MaxValue.
        if (value < 0 || value > int.MaxValue)
        {
            throw new InvalidOperationException($"Invalid screenshot {name}: {value}");
        }

        return (int)value;
    }

    /// <summary>
    /// Coordinates are slide pixels at the read level. Canvas* is the area read before rotation and
    /// may extend past the slide. Read* is the part inside the slide, and ReadOffset* is where that
    /// part lands in the canvas. Original* is the final window size.
    /// </summary>
    private sealed record HighResolutionScreenshotRequest(
        SlideSourceBase SlideSource,
        double Angle,
        long OriginalX,
        long OriginalY,
        long OriginalW,
        long OriginalH,
        long CanvasX,
        long CanvasY,
        long CanvasW,
        long CanvasH,
        long ReadX,
        long ReadY,
        long ReadW,
        long ReadH,
        long ReadOffsetX,
        long ReadOffsetY,
        byte[] ScreenImageData,
        byte[]? ScaleRuleImageData,
        ScaleRulePosition ScaleRulePosition,
        byte[]? NavigationMapImageData,
        byte[]? LabelImageData,
        byte[]? ZLevelImageData,
        int PrilavelZLevel,
        int ExportDpi,
        bool TrimToBaseMode,
        ExportProgressMessages ProgressMessages,
        string UnsupportedMessage);

    // 获取切片每像素对应的物理尺寸（mpp）
    private static double GetMpp(SlideSourceBase slideSource)
    {
        switch (slideSource)
        {
            case OpenSlideBase when slideSource.ExternInfo.TryGetValue("aperio.MPP", out var osMpp) && osMpp != null:
                return Convert.ToDouble(osMpp);

            case DPTSlideBase dptSlide:
                return dptSlide.DptFile.Mpp;

            case QptiffSlideBase qptiff:
                return qptiff.QptiffSlide.Mpp;

            case DICOMSlideBase when slideSource.ExternInfo.TryGetValue("MPP", out var mpp) && mpp != null:
                return Convert.ToDouble(mpp);

            case CSPSlideBase when slideSource.ExternInfo.TryGetValue("CSP.Mpp", out var cspMpp) && cspMpp != null:
                return Convert.ToDouble(cspMpp);

            default:
                return 1;
        }
    }

    /// <summary>
    /// 将BitmapSource对象编码为JPEG格式的字节数组
    /// </summary>
    private static byte[] EncodeBitmapSourceToJpeg(BitmapSource source)
    {
        using var ms = new MemoryStream();
        var encoder = new JpegBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));
        encoder.Save(ms);
        return ms.ToArray();
    }

    private static byte[] EncodeBitmapSourceToPng(BitmapSource source)
    {
        // PNG is used for overlays because it keeps the alpha channel.
        using var ms = new MemoryStream();
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));
        encoder.Save(ms);
        return ms.ToArray();
    }

    private static byte[] EncodeDpiScreenOverlayToPng(BitmapSource source)
    {
        return EncodeBitmapSourceToPng(MakeEdgeWhiteBackgroundTransparent(source));
    }

    private static BitmapSource MakeEdgeWhiteBackgroundTransparent(BitmapSource source)
    {
        // Converting to Bgra32 gives a fixed 4-byte layout with straight alpha for the pixel work
        // below; an empty image is returned unchanged.
        var converted = source.Format == PixelFormats.Bgra32
            ? source
            : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        var width = converted.PixelWidth;
        var height = converted.PixelHeight;
        if (width <= 0 || height <= 0) return source;

        var stride = checked(width * 4);
        var pixels = new byte[checked(stride * height)];
        converted.CopyPixels(pixels, stride, 0);
        // The background color is taken from the border pixels, then only background connected to
        // the border is made transparent. White areas enclosed by marks stay opaque.
        var backgroundColor = DetectDpiOverlayBackgroundColor(pixels, width, height, stride);
        ClearConnectedEdgeBackgroundPixels(pixels, width, height, stride, backgroundColor);

        var result = BitmapSource.Create(width, height, converted.DpiX, converted.DpiY, PixelFormats.Bgra32, null,
            pixels, stride);
        if (result.CanFreeze)
        {
            result.Freeze();
        }

        return result;
    }

    private readonly struct DpiOverlayBackgroundColor
    {
        public DpiOverlayBackgroundColor(byte red, byte green, byte blue)
        {
            Red = red;
            Green = green;
            Blue = blue;
        }

        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
    }

    /// <summary>
    /// Accumulates pixels of one quantized color so the most frequent border color can be averaged.
    /// Count is at least 1 whenever ToBackgroundColor runs, since a bucket exists only after its
    /// first Add.
    /// </summary>
    private sealed class DpiOverlayColorBucket
    {
        private int _redTotal;
        private int _greenTotal;
        private int _blueTotal;

        public int Count { get; private set; }

        public void Add(byte red, byte green, byte blue, byte alpha)
        {
            Count++;
            _redTotal += red;
            _greenTotal += green;
            _blueTotal += blue;
        }

        public DpiOverlayBackgroundColor ToBackgroundColor()
        {
            return new DpiOverlayBackgroundColor(
                (byte)(_redTotal / Count),
                (byte)(_greenTotal / Count),
                (byte)(_blueTotal / Count));
        }
    }

    private static DpiOverlayBackgroundColor? DetectDpiOverlayBackgroundColor(byte[] pixels, int width, int height,
        int stride)
    {
        var buckets = new Dictionary<int, DpiOverlayColorBucket>();
        void AddSample(int x, int y)
        {
            var offset = y * stride + x * 4;
            var blue = pixels[offset];
            var green = pixels[offset + 1];
            var red = pixels[offset + 2];
            var alpha = pixels[offset + 3];
            // Only opaque (alpha 240 or more), bright and nearly gray border pixels vote.
            if (alpha <= DpiOverlayTransparentThreshold || alpha < DpiOverlayOpaqueThreshold ||
                !IsLikelyNeutralBackground(red, green, blue))
            {
                return;
            }

            // Quantizes each channel to its top 4 bits, so (250, 248, 245) and (245, 242, 240)
            // both land in bucket (15, 15, 15).
            var key = ((red >> 4) << 16) | ((green >> 4) << 8) | (blue >> 4);
            if (!buckets.TryGetValue(key, out var bucket))
            {
                bucket = new DpiOverlayColorBucket();
            }

            bucket.Add(red, green, blue, alpha);
            buckets[key] = bucket;
        }

        // Samples every border pixel once per side; the side columns skip the corners already
        // taken by the top and bottom rows.
        for (var x = 0; x < width; x++)
        {
            AddSample(x, 0);
            AddSample(x, height - 1);
        }

        for (var y = 1; y < height - 1; y++)
        {
            AddSample(0, y);
            AddSample(width - 1, y);
        }

        DpiOverlayColorBucket? largest = null;
        foreach (var bucket in buckets.Values)
        {
            // The bucket with the most samples wins, and ties keep the one found first. No
            // qualifying border pixel gives null, and then only near-white or transparent pixels
            // count as background.
            if (largest == null || bucket.Count > largest.Count)
            {
                largest = bucket;
            }
        }

        return largest?.ToBackgroundColor();
    }

    private static bool IsLikelyNeutralBackground(byte red, byte green, byte blue)
    {
        // Bright means the largest channel is at least 220, and neutral means channels differ by
        // at most 18. For example, (230, 225, 215) has a spread of 15 and qualifies.
        var max = Math.Max(red, Math.Max(green, blue));
        var min = Math.Min(red, Math.Min(green, blue));
        return max >= DpiOverlayBackgroundBrightnessThreshold && max - min <= DpiOverlayNeutralTolerance;
    }

    private static void ClearConnectedEdgeBackgroundPixels(byte[] pixels, int width, int height, int stride,
        DpiOverlayBackgroundColor? backgroundColor)
    {
        // Breadth-first flood fill with 4-neighbors from every background pixel on the border.
        // Pixels are marked when enqueued, so each is processed once.
        var visited = new bool[checked(width * height)];
        var queue = new Queue<int>();

        void TryEnqueue(int x, int y)
        {
            if (x < 0 || x >= width || y < 0 || y >= height)
            {
                return;
            }

            var visitedIndex = y * width + x;
            if (visited[visitedIndex])
            {
                return;
            }

            var pixelIndex = y * stride + x * 4;
            if (!IsDpiOverlayBackgroundPixel(pixels, pixelIndex, backgroundColor))
            {
                return;
            }

            visited[visitedIndex] = true;
            queue.Enqueue(visitedIndex);
        }

        for (var x = 0; x < width; x++)
        {
            TryEnqueue(x, 0);
            TryEnqueue(x, height - 1);
        }

        for (var y = 1; y < height - 1; y++)
        {
            TryEnqueue(0, y);
            TryEnqueue(width - 1, y);
        }

        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            var x = current % width;
            var y = current / width;
            var pixelIndex = y * stride + x * 4;
            // Only alpha is cleared; the color bytes stay as they were.
            pixels[pixelIndex + 3] = 0;

            TryEnqueue(x - 1, y);
            TryEnqueue(x + 1, y);
            TryEnqueue(x, y - 1);
            TryEnqueue(x, y + 1);
        }
    }

    private static bool IsDpiOverlayBackgroundPixel(byte[] pixels, int pixelIndex,
        DpiOverlayBackgroundColor? backgroundColor)
    {
        var blue = pixels[pixelIndex];
        var green = pixels[pixelIndex + 1];
        var red = pixels[pixelIndex + 2];
        var alpha = pixels[pixelIndex + 3];
        // Background is any nearly transparent pixel, any opaque pixel with every channel at 245
        // or more, or any opaque pixel within 22 per channel of the detected border color.
        if (alpha <= DpiOverlayTransparentThreshold) return true;

        if (alpha >= DpiOverlayOpaqueThreshold && red >= DpiOverlayWhiteThreshold &&
            green >= DpiOverlayWhiteThreshold && blue >= DpiOverlayWhiteThreshold)
        {
            return true;
        }

        return backgroundColor.HasValue && alpha >= DpiOverlayOpaqueThreshold &&
               Math.Abs(red - backgroundColor.Value.Red) <= DpiOverlayBackgroundTolerance &&
               Math.Abs(green - backgroundColor.Value.Green) <= DpiOverlayBackgroundTolerance &&
               Math.Abs(blue - backgroundColor.Value.Blue) <= DpiOverlayBackgroundTolerance;
    }

    private static void SaveBitmapSource(BitmapSource bitmapSource, string filePath)
    {
        // FileMode.Create overwrites an existing file. The encoder follows the extension: .jpg or
        // .jpeg gives JPEG at quality 100, .png gives PNG, and anything else TIFF.
        using var filestream = new FileStream(filePath, FileMode.Create);
        BitmapEncoder encoder;
        if (filePath.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ||
            filePath.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase))
            encoder = new JpegBitmapEncoder { QualityLevel = 100 };
        else if (filePath.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            encoder = new PngBitmapEncoder();
        else
            encoder = new TiffBitmapEncoder();

        encoder.Frames.Add(BitmapFrame.Create(bitmapSource));
        encoder.Save(filestream);
    }

    private static void FreezeBitmapSourceForBackgroundSave(BitmapSource bitmapSource)
    {
        // Skips bitmaps that are already frozen or cannot be frozen.
        if (bitmapSource.CanFreeze && !bitmapSource.IsFrozen)
        {
            bitmapSource.Freeze();
        }
    }

    /// <summary>
    /// 完成dpi自定义转换
    /// </summary>
    private bool TryGetSelectedExportDpiOrNotify(out int dpi)
    {
        // A valid value is written back as normalized text. Otherwise a warning is shown and focus
        // returns to the box so the user can correct it.
        if (TryGetSelectedExportDpi(out dpi))
        {
            DpiComboBox.Text = FormatDpiText(dpi);
            return true;
        }

        HandyMessageBox.Show(null, FindString("ScreenshotExportDpiInvalid", "请输入 10-3000 之间的 DPI 整数。"),
            FindString("Error", "Error"), MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK);
        DpiComboBox.Focus();
        return false;
    }

    private bool TryGetSelectedExportDpi(out int dpi)
    {
        // Typed text is tried first. Only when the text is blank are the selected item's content
        // and then the item itself tried. When all fail, dpi is the default and the result is
        // false.
        if (TryParseExportDpi(DpiComboBox.Text, out dpi))
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(DpiComboBox.Text) &&
            DpiComboBox.SelectedItem is ComboBoxItem { Content: { } itemContent } &&
            TryParseExportDpi(itemContent.ToString(), out dpi))
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(DpiComboBox.Text) && DpiComboBox.SelectedItem != null &&
            TryParseExportDpi(DpiComboBox.SelectedItem.ToString(), out dpi))
        {
            return true;
        }

        dpi = DefaultExportDpi;
        return false;
    }

    private static bool TryParseExportDpi(string? value, out int dpi)
    {
        // Accepts an optional prefix up to the last colon and a trailing "DPI" in any case.
        // "Export: 300 dpi" parses as 300, while "300:" fails because a trailing colon is not
        // split off.
        dpi = DefaultExportDpi;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var text = value.Trim();
        var separatorIndex = text.LastIndexOf(':');
        if (separatorIndex >= 0 && separatorIndex < text.Length - 1)
        {
            text = text[(separatorIndex + 1)..].Trim();
        }

        if (text.EndsWith("DPI", StringComparison.OrdinalIgnoreCase))
        {
            text = text[..^3].Trim();
        }

        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedDpi))
        {
            return false;
        }

        // The out value holds the parsed number even when it is outside 10-3000, so callers must
        // check the return value.
        dpi = parsedDpi;
        return dpi is >= MinExportDpi and <= MaxExportDpi;
    }

    private static string FormatDpiText(int dpi)
    {
        return $"{dpi}DPI";
    }

    private void SetExportProcessing(bool isProcessing, double value, string message)
    {
        // Also sets _isSaving, so ending the progress display releases the save guard. The options
        // and close button are disabled while processing.
        _isSaving = isProcessing;
        OptionsPanel.IsEnabled = !isProcessing;
        CloseBtn.IsEnabled = !isProcessing;
        Cursor = isProcessing ? Cursors.Wait : null;

        ExportProgressOverlay.Visibility = isProcessing ? Visibility.Visible : Visibility.Collapsed;
        if (isProcessing)
        {
            UpdateExportProgress(new ExportProgressInfo(value, message));
        }
    }

    private void UpdateExportProgress(ExportProgressInfo progress)
    {
        // Values are clamped to 0-100 before reaching the progress bar.
        var value = Math.Max(0, Math.Min(100, progress.Value));
        ExportProgressBar.Value = value;
        ExportProgressText.Text = progress.Message;
    }

    private ExportProgressMessages CreateExportProgressMessages()
    {
        // All six stages share one localized message, and only the progress value changes.
        var message = FindString("ScreenshotExportInProgress", "截图中...");
        return new ExportProgressMessages(message, message, message, message, message, message);
    }

    private static void ReportProgress(IProgress<ExportProgressInfo>? progress, double value, string message)
    {
        // A null progress, as when the worker is called without one, reports nothing.
        progress?.Report(new ExportProgressInfo(value, message));
    }

    private static string FindString(string key, string fallback)
    {
        // A missing or non-string resource falls back to the given text.
        return Application.Current.TryFindResource(key) as string ?? fallback;
    }

    private sealed record ExportProgressMessages(
        string Preparing,
        string Reading,
        string Rotating,
        string Cropping,
        string Merging,
        string Saving);

    private sealed record ExportProgressInfo(double Value, string Message);

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        DragMove();
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Bumping the version makes any pending refresh stop at its next check. Showing the tiles
        // and restoring the flags returns the page to its normal display.
        _refreshVersion++;
        _mapPage.Model.SlideTileLayer.Opacity = 1;
        RestoreSlidePageDisplayState();

        base.OnClosed(e);
    }
}
