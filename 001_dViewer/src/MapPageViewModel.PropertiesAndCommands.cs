/*
 * Holds the observable state and commands behind one slide-viewing page built on a Mapsui map
 * control. The state covers slice metadata, the Z level, navigation thumbnail geometry,
 * magnification and the scale bar, the magnifier, and mark features. Setters push changes into the
 * map: they zoom, rotate, clear the tile cache, refresh, or change layer opacity. Other setters
 * start or stop the magnifier capture thread, or raise events for the view. Commands edit, delete
 * and export marks, zoom, and step through the main model's slice list. Rotate and zoom are
 * forwarded to MainModel when its SyncMap flag is set, and a non-null _drawingFeature blocks bulk
 * delete and export.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mapsui.Geometries;
using Mapsui.Layers;
using Mapsui.Styles;
using Mapsui.UI.Wpf;
using Mapsui.Utilities;
using OfficeOpenXml;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;
using OpenSlideSharp.BruTile;
using OpenSlideSharp.BruTile.DPTSlide;
using Point = Mapsui.Geometries.Point;
using Thread = System.Threading.Thread;
using WpfBitmapSource = System.Windows.Media.Imaging.BitmapSource;

namespace d_Viewer
{
    /// <summary>
    /// Signature of the OnFeatureAdded event; handlers receive the mark feature that was added.
    /// </summary>
    public delegate void FeatureAdded(d_Viewer.Editing.MarkFeature feature);

    public partial class MapPageViewModel : ColorParamsModel
    {   
        /// <summary>
        /// Owning model. MapRotateAngle and Zoom read its SyncMap flag and forward changes through
        /// it, and OpenBrotherSlice changes slices through it.
        /// </summary>
        [ObservableProperty]
        private MainWindowViewModel _mainModel;

        /// <summary>
        /// Item of the open slide. OpenBrotherSlice finds it in MainModel.SliceItems, and
        /// ExporttoExcel does nothing without it and builds the default file name from its Name.
        /// </summary>
        [ObservableProperty]
        private FileSystemItem _sliceItem;

        [ObservableProperty]
        string _fileSize;

        [ObservableProperty]
        string _imagePixels;

        [ObservableProperty]
        string _scanningTime;

        [ObservableProperty]
        private int? _row;

        [ObservableProperty]
        private int? _column;

        [ObservableProperty]
        private double? _zMinimum;

        [ObservableProperty]
        private double? _zMaximum;

        /// <summary>
        /// Hand-written backing field, because the ZLevel setter must also push the value to the
        /// slide and rebuild tiles.
        /// </summary>
        private double _zLevel;

        [ObservableProperty]
        private DPTSlideBase _dPTSlide;

        [ObservableProperty]
        private bool? _zLevelPanelVisible;

        [ObservableProperty]
        WpfBitmapSource _labelImage;

        /// <summary>
        /// Hand-written backing field, because the PreviewImage setter also derives the navigation
        /// map size.
        /// </summary>
        private WpfBitmapSource _previewImage;
        [ObservableProperty]
        WpfBitmapSource _macroImage;

        [ObservableProperty]
        WpfBitmapSource _rmacroImage;

        [ObservableProperty]
        double? _navigationMapWidth;

        [ObservableProperty]
        double? _navigationMapHeight;

        [ObservableProperty]
        double? _naviRectWidth;

        [ObservableProperty]
        double? _naviRectHeight;

        [ObservableProperty]
        double? _naviRectLeft;

        [ObservableProperty]
        double? _naviRectTop;

        [ObservableProperty]
        double? _naviLeftLineX2;

        [ObservableProperty]
        double? _naviLeftLineY;

        [ObservableProperty]
        double? _naviTopLineX;

        [ObservableProperty]
        double? _naviTopLineY2;

        [ObservableProperty]
        double? _naviRightLineX1;

        [ObservableProperty]
        double? _naviRightLineY;

        [ObservableProperty]
        double? _naviBottomLineX;

        [ObservableProperty]
        double? _naviBottomLineY1;

        /// <summary>
        /// Tile source of the open slide. While it is null, MapRotateAngle only stores the angle
        /// and ShowSliceInfor returns at once.
        /// </summary>
        public SlideSourceBase SlideSource;
        double _lastResolution;
        private double _lastWidth;
        private double _lastHeight;
        [ObservableProperty]
        double? _enlargeScale;

        /// <summary>
        /// Map resolutions for fixed magnifications. ScaleBarValue only zooms the map once
        /// _x1Resolution is positive.
        /// </summary>
        double _x1Resolution;
        double _x2Resolution;
        double _x4Resolution;
        double _x10Resolution;
        double _x20Resolution;
        double _x40Resolution;

        long _openSliceVersion;
        long? _pendingInitialFitOpenSliceVersion;
        bool _suppressColorParamsPersistence;

        const double OpeningSliceAutoCloseBaseMilliseconds = 100;
        const double OpeningSliceAutoCloseBaseAppMag = 20;
        const double OpeningSliceAutoCloseMinMilliseconds = 200;
        const double OpeningSliceAutoCloseMaxMilliseconds = 2000;
        const double MinMapSizeForInitialFit = 1;

        /// <summary>
        /// The generated setter also raises a change for ShowNoSlidePlaceholder, which is derived
        /// from this flag.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ShowNoSlidePlaceholder))]
        private bool _isOpeningSlice;

        [ObservableProperty]
        d_Viewer.Editing.MarkFeature _selectedFeature;

        [ObservableProperty]
        MapControl _mapControl;
        private bool _isColorModeGlobalModel;
        private bool _gridVisible;

        Point _mouseDownScreenPosition;
        /// <summary>
        /// Non-null while a mark is being drawn; DeleteAll and ExporttoExcel return without acting
        /// in that state.
        /// </summary>
        public d_Viewer.Editing.MarkFeature _drawingFeature;
        d_Viewer.Editing.MarkFeature _movingFeature;
        d_Viewer.Editing.MarkFeature _changingFeature;
        Point _lastTimeWorldPositionForMove;
        Point _lastTimeWorldPositionForChange;

        EditMode _editMode;

        double _mapRotateAngle;

        bool _magnifierVisible;
        [ObservableProperty]
        private WpfBitmapSource _magnifierImage;

        /// <summary>
        /// Exists only while the magnifier is shown: MagnifierVisible creates and starts it on
        /// true, then stops and clears it on false.
        /// </summary>
        public MagCaptureThread _magCaptureThread;

        [ObservableProperty]
        bool _fieldOfViewVisible;

        UnderLensShape _underLensShape;

        double _scaleBarValue;
        private const double DefaultMaxScaleBarValue = 80;
        private const double HighMagnificationMaxScaleBarValue = 160;
        private const double ScaleBarComparisonTolerance = 0.001;
        /// <summary>
        /// Margin used by IsVirtualMagnification. With AppMag 40, a scale bar of 40.03 is not
        /// virtual but 40.1 is.
        /// </summary>
        private const double VirtualMagnificationTolerance = 0.05;

        [ObservableProperty]
        bool _canZoomTo160 = false;

        private bool _suppressScreenshotOverlays;

        /// <summary>
        /// 连续标注模式
        /// </summary>
        bool _continuouslyAnnotation;

        [ObservableProperty]
        bool _imageAdjustmentIsOpen;

        [ObservableProperty]
        bool _rotateIsOpen;

        [ObservableProperty]
        private bool _isQptiff;

        [ObservableProperty]
        private Dictionary<string, ChannelItem> _channelColors;


        /// <summary>
        /// CurMaxIndex is kept one past the last assigned mark index by GetNextMarkIndex, and equal
        /// to the mark count by RefreshMarkFeatureIndexes.
        /// </summary>
        public int CurMaxIndex = 0;
        public int CurMaxLineIndex = 0;
        public int CurMaxArrowLineIndex = 0;
        public int CurMaxRectIndex = 0;
        public int CurMaxEllipseIndex = 0;
        public int CurCircleIndex = 0;
        public int CurMaxCurveIndex = 0;

        CellCountDialog _cellCountDialog;
        bool _cellCountDialogHiddenByPageSwitch;

        bool _resetGammaToPrilavelNativeDefault;


        public d_Viewer.Editing.MarkFeature CurMarkFeature { get; set; }

        /// <summary>
        /// The placeholder shows only when no slice is open and none is loading, so it stays hidden
        /// while a slice is being opened.
        /// </summary>
        public bool ShowNoSlidePlaceholder => SliceNotOpened && !IsOpeningSlice;
        public double ZLevel
        {
            get => _zLevel;
            set
            {
                // Equal values are ignored, so rebinding the same Z does not flush the tile cache.
                if (_zLevel != value)
                {
                    _zLevel = value;
                    if (DPTSlide != null)
                    {
                        // The slide takes an integer plane, so a fractional level is truncated:
                        // 2.7 selects plane 2. The cached tiles belong to the previous plane, so
                        // they are cleared before the map redraws.
                        DPTSlide.CurZValue = (int)_zLevel;
                        SlideTileLayer?.ClearCache();
                        MapControl?.Refresh();
                    }

                    OnPropertyChanged(nameof(ZLevel));
                }
            }
        }

        //显示导览图的大图
        public Mat PreviewImageMat { get; set; }
        //显示导览图的框
        public Mat PreviewImageMatSource { get; set; }

        public WpfBitmapSource PreviewImage
        {
            get => _previewImage;
            set
            {
                // The thumbnail height is fixed at 160 and its width follows the aspect ratio. An
                // 800 by 400 image gives a ratio of 2, so the map is 320 by 160. A null image
                // leaves the previous size in place.
                _previewImage = value;
                if (_previewImage != null)
                {
                    double imageWidth = _previewImage.Width;
                    double imageHeight = _previewImage.Height;
                    double ratio = imageWidth / imageHeight;
                    NavigationMapWidth = 160 * ratio;
                    NavigationMapHeight = 160;
                }
                OnPropertyChanged(nameof(PreviewImage));
            }
        }

        public BoundingBox BoundingBox { get; set; }
        public double? InitialResolution { get; set; }
        public SlideTileLayer SlideTileLayer { get; set; }
        public WritableLayer ControlledPointLayer { get; set; }
        public WritableLayer EditLayer { get; set; }
        public WritableLayer AreaLayer { get; set; }
        public WritableLayer CellMarkLayer { get; set; }
        public CountingAreaManager CountingAreaManager { get; set; }
        public bool IsColorModeGlobalModel
        {
            get
            {
                return _isColorModeGlobalModel;
            }
            set
            {
                // Changing the mode re-applies the color parameters through OnColorParamsChanged.
                if (_isColorModeGlobalModel != value)
                {
                    _isColorModeGlobalModel = value;
                    OnPropertyChanged(nameof(IsColorModeGlobalModel));
                    OnColorParamsChanged();
                }
            }
        }

        public bool MarksVisible
        {
            get
            {
                return _marksVisible;
            }
            set
            {
                // Layer opacity is applied through SetMarksVisible before bindings are told of the
                // change.
                if (_marksVisible != value)
                {
                    _marksVisible = value;
                    SetMarksVisible(value);
                    OnPropertyChanged(nameof(MarksVisible));
                }
            }
        }

        public bool GridVisible
        {
            get
            {
                return _gridVisible;
            }
            set
            {
                // Raises GridVisibleVisibleChanged after the notification, so subscribers can show
                // or hide the grid.
                if (_gridVisible != value)
                {
                    _gridVisible = value;
                    OnPropertyChanged(nameof(GridVisible));
                    GridVisibleVisibleChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Unlike the IsColorModeGlobalModel setter, this raises the notification even for an
        /// unchanged value and never calls OnColorParamsChanged.
        /// </summary>
        public void SetColorModeGlobalModel(bool isColorModeGlobalModel)
        {
            _isColorModeGlobalModel = isColorModeGlobalModel;
            //无需触发颜色变化，因颜色变化由此变量单向引起
            OnPropertyChanged(nameof(IsColorModeGlobalModel));
        }

        public EditMode EditMode
        {
            get
            {
                return _editMode;
            }
            set
            {
                // Only stores the mode; no property change is raised here.
                if (_editMode != value)
                {
                    _editMode = value;

                }
            }
        }


        public EditMode LastStepEditMode { get; set; }
        public double MapRotateAngle
        {
            get
            {
                return _mapRotateAngle;
            }
            set
            {
                // The angle is always stored and notified. The map rotates only when a slide
                // source and a map control both exist, and linked pages rotate only when SyncMap
                // is on.
                if (_mapRotateAngle != value)
                {
                    _mapRotateAngle = value;
                    if (SlideSource != null && MapControl != null)
                    {
                        MapControl.Navigator.RotateTo(value);
                        if (MainModel.SyncMap)
                        {
                            MainModel?.RotateTo(this, value);
                        }
                    }

                    OnPropertyChanged(nameof(MapRotateAngle));
                }
            }
        }

        public bool MagnifierVisible
        {
            get
            {
                return _magnifierVisible;
            }
            set
            {
                // Toggling the magnifier starts a new capture thread bound to this page on true,
                // and stops and drops the thread on false. MagnifierVisibleChanged then tells the
                // view.
                if (_magnifierVisible != value)
                {
                    _magnifierVisible = value;
                    if (_magnifierVisible)
                    {
                        _magCaptureThread = new MagCaptureThread(this);
                        _magCaptureThread.Start();
                    }
                    else
                    {
                        _magCaptureThread?.Stop();
                        _magCaptureThread = null;
                    }

                    OnPropertyChanged(nameof(MagnifierVisible));

                    MagnifierVisibleChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public UnderLensShape UnderLensShape
        {
            get
            {
                return _underLensShape;
            }
            set
            {
                // Raises UnderLensShapeChanged after the property notification, for subscribers
                // that redraw the lens.
                if (_underLensShape != value)
                {
                    _underLensShape = value;
                    OnPropertyChanged(nameof(UnderLensShape));
                    UnderLensShapeChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public double ScaleBarValue
        {
            get => _scaleBarValue;
            set
            {
                // The value is clamped before the equality check. With a maximum of 80, setting
                // 120 stores 80 and setting 0 stores 0.1, and repeating an out-of-range value does
                // not zoom again.
                value = Math.Clamp(value, 0.1, MaxScaleBarValue);
                if (_scaleBarValue != value)
                {
                    _scaleBarValue = value;
                    // The map is zoomed to the resolution that GetLimitedResolutionForScale
                    // derives, but only once the 1x resolution is known.
                    if (MapControl != null && _x1Resolution > 0)
                    {
                        MapControl.Navigator.ZoomTo(GetLimitedResolutionForScale(_scaleBarValue));
                    }
                    NotifyScaleBarValueChanged();
                }
            }
        }

        /// <summary>
        /// True only when the scale bar exceeds the native AppMag by more than the tolerance.
        /// </summary>
        public bool IsVirtualMagnification =>
            ScaleBarValue > AppMag + VirtualMagnificationTolerance;

        /// <summary>
        /// 截图时关闭显示画面上的比例尺、倍数和虚拟倍数提示。
        /// </summary>
        public bool SuppressScreenshotOverlays
        {
            get => _suppressScreenshotOverlays;
            set
            {
                // ShowVirtualMagnificationWarning depends on this flag, so it is re-notified too.
                if (_suppressScreenshotOverlays != value)
                {
                    _suppressScreenshotOverlays = value;
                    OnPropertyChanged(nameof(SuppressScreenshotOverlays));
                    OnPropertyChanged(nameof(ShowVirtualMagnificationWarning));
                }
            }
        }

        /// <summary>
        /// Needs a virtual magnification, no screenshot in progress, and the main model's warning
        /// switch; a missing MainModel counts as off.
        /// </summary>
        public bool ShowVirtualMagnificationWarning =>
            IsVirtualMagnification && !SuppressScreenshotOverlays
            && (MainModel?.VirtualMagnificationWarningVisible ?? false);

        /// <summary>
        /// This page cannot observe MainModel's warning switch, so callers raise the computed
        /// property again through this method when that switch changes.
        /// </summary>
        public void RefreshVirtualMagnificationWarning()
        {
            OnPropertyChanged(nameof(ShowVirtualMagnificationWarning));
        }

        public string TrajectoryLogFile { get; set; }

        public double AppMag
        {
            get
            {
                return _appMag;
            }
            set
            {
                // There is no equality check, so every assignment recomputes the scale bar limit
                // and the ratio. The ratio is 3.5 for exactly 80, 3.3 for exactly 40, and 3.2 for
                // any other value, such as 20.
                _appMag = value;
                UpdateMaxScaleBarValue(value);
                if (_appMag == 80)
                {
                    MagDisZoomRatio = 3.5;
                }
                else if (_appMag == 40)
                {
                    MagDisZoomRatio = 3.3;
                }
                else
                {
                    MagDisZoomRatio = 3.2;
                }
                // The derived virtual-magnification properties are re-notified because they
                // compare against AppMag.
                OnPropertyChanged(nameof(AppMag));
                OnPropertyChanged(nameof(IsVirtualMagnification));
                OnPropertyChanged(nameof(ShowVirtualMagnificationWarning));
            }
        }

        public bool ContinuouslyAnnotation
        {
            get
            {
                return _continuouslyAnnotation;
            }
            set
            {
                if (_continuouslyAnnotation != value)
                {
                    _continuouslyAnnotation = value;
                    // Turning continuous annotation off resets both the current and the remembered
                    // edit mode to None, so no drawing tool stays armed.
                    if (!_continuouslyAnnotation && EditMode != EditMode.None)
                    {
                        EditMode = EditMode.None;
                        LastStepEditMode = EditMode.None;
                    }
                    OnPropertyChanged(nameof(ContinuouslyAnnotation));
                }
            }
        }

        public bool IsFusionMode
        {
            get
            {
                return _isFusionMode;
            }
            set
            {
                if (_isFusionMode != value)
                {
                    _isFusionMode = value;
                    OnPropertyChanged(nameof(IsFusionMode));
                }
            }
        }

        /// <summary>
        /// Pan distance is a quarter of the visible world height: an extent 2000 units high gives a
        /// step of 500. Without a map the step is 0.
        /// </summary>
        double MoveStep
        {
            get
            {
                if (MapControl != null)
                {
                    var dRect = MapControl.Viewport.WindowExtent;
                    var height = dRect.TopRight.Y - dRect.BottomRight.Y;
                    return height / 4;
                }
                return 0;
            }
        }

        public bool NoColorSettings { get; internal set; }

        public int GetNextMarkIndex()
        {
            // Returns the current mark count as the new index and sets CurMaxIndex one higher.
            // With 3 marks it returns 3 and sets CurMaxIndex to 4. Nothing is added to
            // MarkFeatures here, so two calls before an add return the same index.
            var nextIndex = MarkFeatures.Count;
            CurMaxIndex = nextIndex + 1;
            return nextIndex;
        }

        /// <summary>
        /// Renumbers the marks 0 to Count-1 in list order. After the middle of three marks is
        /// removed, the indexes become 0 and 1, and CurMaxIndex becomes 2.
        /// </summary>
        private void RefreshMarkFeatureIndexes()
        {
            for (int i = 0; i < MarkFeatures.Count; i++)
            {
                MarkFeatures[i].Index = i;
            }

            CurMaxIndex = MarkFeatures.Count;
        }

        /// <summary>
        /// Raised with each newly added mark feature.
        /// </summary>
        public event FeatureAdded OnFeatureAdded;

        public event EventHandler GridVisibleVisibleChanged;

        public event EventHandler MagnifierVisibleChanged;

        public event EventHandler UnderLensDiameterChanged;

        public event EventHandler UnderLensShapeChanged;

        public event EventHandler ScreenshotTriggered;

        public event EventHandler PartialScreenshotTriggered;

        public event EventHandler FullScreenTriggered;


        [RelayCommand]
        private void DeleteAll()
        {
            // Bulk deletion is refused while a mark is being drawn.
            if (_drawingFeature != null)
            {
                return;
            }
            // The warning dialog defaults to Cancel, and only OK deletes.
            if (HandyMessageBox.Show(null, (string)Application.Current.FindResource("AYSDLM") + "?", (string)Application.Current.FindResource("RT") ?? "", MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) == MessageBoxResult.OK)
            {
                // The loop works on a ToList copy because Remove changes MarkFeatures during the
                // iteration.
                MarkFeatures.ToList().ForEach(i => Remove(i));
            }
        }

        [RelayCommand]
        private void EditMark()
        {
            if (CurMarkFeature != null && MainModel != null)
            {

                // The property window is modal, so marks are saved only after it closes, however
                // it was closed, and then the selection is cleared.
                GeometryPropertyWindow g = new GeometryPropertyWindow(MainModel, CurMarkFeature);
                g.ShowDialog();

                SaveMarks();
                CurMarkFeature = null;

            }

        }

        [RelayCommand]
        private void DeleteMark()
        {
            if (CurMarkFeature != null)
            {
                // The confirmation text includes the mark's name; CurMarkFeature is cleared only
                // if the mark was removed.
                if (HandyMessageBox.Show(null, (string)Application.Current.FindResource("AYSD") + CurMarkFeature.Name + "?", (string)Application.Current.FindResource("RT"), MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) == MessageBoxResult.OK)
                {
                    Remove(CurMarkFeature);
                    CurMarkFeature = null;
                }
            }
        }

        [RelayCommand]
        private void PartialScreenshot()
        {
            PartialScreenshotTriggered?.Invoke(this, EventArgs.Empty);
        }

        [RelayCommand]
        private void ZoomOut()
        {
            // Resolution is world units per pixel, so doubling it shows more of the slide at a
            // smaller size; ZoomIn halves it.
            Zoom(2d);
        }

        [RelayCommand]
        private void ZoomIn()
        {
            Zoom(0.5);
        }

        [RelayCommand]
        private void ShowSliceInfor()
        {
            if (SlideSource == null)
            {
                return;
            }
            // The info dialog binds directly to this view model and is modal over the main window.
            SliceInforDialog dialog = new SliceInforDialog
            {
                DataContext = this,
                Owner = Application.Current.MainWindow
            };
            dialog.ShowDialog();
        }

        [RelayCommand]
        private void ExporttoExcel()
        {
            // Export is skipped while drawing, with no slice, or with no marks.
            if (_drawingFeature != null)
            {
                return;
            }
            if (SliceItem == null || MarkFeatures.Count == 0) return;
            if (HandyMessageBox.Show(Application.Current.MainWindow, (string)Application.Current.FindResource("DEI"), (string)Application.Current.FindResource("Prompt"),
                 MessageBoxButton.OKCancel, MessageBoxImage.Information, MessageBoxResult.Cancel) == MessageBoxResult.OK)
            {
                var saveDialog = new System.Windows.Forms.SaveFileDialog();
                saveDialog.Title = (string)Application.Current.FindResource("SSL");
                saveDialog.Filter = "Excel 文件 (*.xlsx)|*.xlsx|文本文件 (*.txt)|*.txt|所有文件 (*.*)|*.*";
                saveDialog.FilterIndex = 1;
                // The default file name is the slide name without its extension, in the desktop
                // folder.
                saveDialog.FileName = Path.GetFileNameWithoutExtension(SliceItem.Name) ?? "";
                saveDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                saveDialog.OverwritePrompt = true;
                saveDialog.ValidateNames = true;

                var dialogResult = saveDialog.ShowDialog();
                if (dialogResult == System.Windows.Forms.DialogResult.OK)
                {
                    try
                    {
                        FileInfo fileInfo = new FileInfo(saveDialog.FileName);
                        // An existing file is deleted first, because ExcelPackage opens an
                        // existing file instead of creating a new workbook.
                        if (fileInfo.Exists)
                        {
                            fileInfo.Delete();
                        }
                        using (ExcelPackage excelPackage = new ExcelPackage(fileInfo))
                        {
                            var worksheet = excelPackage.Workbook.Worksheets.Add("1");
                            worksheet.Cells["A1"].Value = "Name";
                            worksheet.Cells["B1"].Value = "Measurement";
                            worksheet.Cells["C1"].Value = "Description";
                            // Row 1 holds the headers, so marks start at row 2, one row each in
                            // list order.
                            int row = 2;
                            MarkFeatures.ToList().ForEach(i =>
                            {
                                bool oldCaption = i.DisplayRemarks;
                                bool oldMeasureInfor = i.DisplayMeasureInfor;
                                // Each mark's label is switched to measurement-only, so column B
                                // gets just the measurement text. The flags are restored and the
                                // text is rebuilt afterwards, so the map labels return to their
                                // earlier state.
                                i.DisplayRemarks = false;
                                i.DisplayMeasureInfor = true;
                                i.UpdateText();
                                worksheet.Cells[$"A{row}"].Value = i.Name;
                                worksheet.Cells[$"B{row}"].Value = i._labelStyle.GetLabelText(i.LabelFeature);
                                worksheet.Cells[$"C{row}"].Value = i.Description;
                                i.DisplayRemarks = oldCaption;
                                i.DisplayMeasureInfor = oldMeasureInfor;
                                i.UpdateText();
                                row++;
                            });
                            excelPackage.Save();
                            ProcessStartInfo processStartInfo = new ProcessStartInfo
                            {
                                FileName = saveDialog.FileName,
                                UseShellExecute = true
                            };
                            // After saving, the file is opened with the shell's associated
                            // application.
                            Process.Start(processStartInfo);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure while writing or opening is shown as an error dialog, and
                        // the export stops.
                        HandyMessageBox.Show(Application.Current.MainWindow, ex.Message, (string)Application.Current.FindResource("Error"), MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
                    }
                }
            }
        }

        private void Zoom(double scale)
        {
            if (MapControl != null)
            {
                // The current resolution is scaled and the zoom is animated over 500 ms:
                // resolution 4 with scale 0.5 becomes 2. Linked pages receive the scale factor,
                // not the absolute resolution.
                double resolution = MapControl.Viewport.Resolution * scale;
                MapControl.Navigator.ZoomTo(resolution, 500);
                if (MainModel != null && MainModel.SyncMap)
                {
                    MainModel.Zoom(MapControl, scale);
                }
            }
        }

        void InitVisibleParams()
        {

            // The backing field is set directly, so SetMarksVisible does not run and layer opacity
            // is left as it is; only the notification is raised.
            _marksVisible = true;
            OnPropertyChanged(nameof(MarksVisible));
            ScaleRulerVisible = true;
            MagnificationBarVisible = true;
            // These go through their setters. Setting MagnifierVisible to false stops a running
            // capture thread, and setting the angle to 0 rotates an existing map back.
            GridVisible = false;
            MapRotateAngle = 0;
            MagnifierVisible = false;
            TrackRecord = true;
        }
        //设置标签、编辑层可见性
        private void SetMarksVisible(bool visible)
        {
            // Marks are hidden with opacity 0 rather than by removing layers. Null layers are
            // skipped, and the graphics are refreshed once for all four layers.
            double value = visible ? 1 : 0;
            if (EditLayer != null)
            {
                EditLayer.Opacity = value;
            }
            if (ControlledPointLayer != null)
            {
                ControlledPointLayer.Opacity = value;
            }
            if (AreaLayer != null)
            {
                AreaLayer.Opacity = value;
            }
            if (CellMarkLayer != null)
            {
                CellMarkLayer.Opacity = value;
            }
            MapControl?.RefreshGraphics();
        }

        [RelayCommand]
        private void Mark(EditMode editMode)
        {
            // Choosing a drawing tool also makes the marks visible, so new marks are not drawn on
            // hidden layers.
            EditMode = editMode;
            MarksVisible = true;
        }


        [RelayCommand]
        private void FullScreen()
        {
            FullScreenTriggered?.Invoke(this, EventArgs.Empty);
        }

        [RelayCommand]
        private void OpenPreviousSlice()
        {
            OpenBrotherSlice(false);
        }

        [RelayCommand]
        private void OpenNextSlice()
        {
            OpenBrotherSlice(true);
        }

        void OpenBrotherSlice(bool next = true)
        {
            if (SliceItem != null && MainModel != null && MainModel.SliceItems != null)
            {
                int index = MainModel.SliceItems.IndexOf(SliceItem);
                int nextIndex;
                if (next)
                {
                    // Stepping wraps around. With 5 slices, next from index 4 goes to 0, and
                    // previous from 0 goes to 4.
                    nextIndex = index == MainModel.SliceItems.Count - 1 ? 0 : index + 1;
                }
                else
                {
                    nextIndex = index == 0 ? MainModel.SliceItems.Count - 1 : index - 1;
                }
                // The main model is told which slice to open and which page should show it, and
                // then it opens that slice.
                MainModel.SelectedItem = MainModel.SliceItems[nextIndex];
                MainModel.SelectedPageViewModelItem = this;
                MainModel.OpenSelectedSlice();
            }
        }
    }
}
