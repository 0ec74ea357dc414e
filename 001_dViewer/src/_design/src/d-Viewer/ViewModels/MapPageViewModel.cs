using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using d_Viewer.CellCounting;
using d_Viewer.CellCounting.Models;
using d_Viewer.Editing;
using d_Viewer.Services.Inference;
using d_Viewer.Views.Inference;
using d_Viewer.Utils;
using BruTile;
using Mapsui;
using Mapsui.Geometries;
using Mapsui.Layers;
using Mapsui.Projections;
using Mapsui.Providers;
using Mapsui.Utilities;
using Mapsui.UI;
using Mapsui.UI.Wpf;
using Mapsui.UI.Objects;
using Mapsui.Extensions;
using Mapsui.Styles;
using Mapsui.Styles.Thematics;
using NLog;
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;
using d_Viewer.Notifications;
using OpenSlideSharp;
using OpenSlideSharp.BruTile;
using OpenSlideSharp.BruTile.DPTSlide;
using OpenSlideSharp.Images;
using Tracker.Plugins.CSP;
using d_Viewer.DataProcess;
using Mapsui.UI.Wpf.Extensions;

namespace d_Viewer
{
    public partial class MapPageViewModel : ColorParamsModel
    {
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ShowNoSlidePlaceholder))]
        private bool _sliceNotOpened;

        [ObservableProperty]
        private MainWindowViewModel _mainModel;

        [ObservableProperty]
        private FileSystemItem _sliceItem;

        [ObservableProperty]
        private string _fileSize;

        [ObservableProperty]
        private string _imagePixels;

        [ObservableProperty]
        private string _scanningTime;

        [ObservableProperty]
        private int? _row;

        [ObservableProperty]
        private int? _column;

        [ObservableProperty]
        private double? _zMinimum;

        [ObservableProperty]
        private double? _zMaximum;

        [ObservableProperty]
        private DPTSlideBase _dPTSlide;

        [ObservableProperty]
        private bool? _zLevelPanelVisible;

        [ObservableProperty]
        private BitmapSource _labelImage;

        [ObservableProperty]
        private BitmapSource _macroImage;

        [ObservableProperty]
        private BitmapSource _rmacroImage;

        [ObservableProperty]
        private double? _navigationMapWidth;

        [ObservableProperty]
        private double? _navigationMapHeight;

        public void LoadMarks(string fileName)
        {
            var markFilePath = Path.GetDirectoryName(fileName) + "\\" + @"marks\" + Path.GetFileName(fileName) + ".xml";
            if (!File.Exists(markFilePath)) { return; }
            try
            {
                var xmlDocument = new XmlDocument();
                xmlDocument.Load(markFilePath);

                if (xmlDocument.DocumentElement != null)
                {
                    XmlNode root = xmlDocument.DocumentElement;

                    CurMaxIndex = int.Parse(root.Attributes["CurMaxIndex"]?.Value);
                    CurMaxLineIndex = int.Parse(root.Attributes["CurMaxLineIndex"]?.Value);
                    CurMaxArrowLineIndex = int.Parse(root.Attributes["CurMaxArrowLineIndex"]?.Value);
                    CurMaxRectIndex = int.Parse(root.Attributes["CurMaxRectIndex"]?.Value);
                    CurCircleIndex = int.Parse(root.Attributes["CurCircleIndex"]?.Value);
                    CurMaxEllipseIndex = int.Parse(root.Attributes["CurMaxEllipseIndex"]?.Value);
                    CurMaxCurveIndex = int.Parse(root.Attributes["CurMaxCurveIndex"]?.Value);

                    foreach (System.Xml.XmlNode xmlNode in (System.Xml.XmlNodeList)root.ChildNodes)
                    {
                        MarkFeature markFeature = null;
                        if (xmlNode.Name == "Point")
                        {
                            markFeature = OneVerticeFeature.CreateFromText(xmlNode.InnerText,this);
                        }
                        else if (xmlNode.Name == "Line")
                        {
                            markFeature = LineFeature.CreateFromText(xmlNode.InnerText, this);
                        }
                        else if (xmlNode.Name == "ArrowLine")
                        {
                            markFeature = ArrowLineFeature.CreateFromText(xmlNode.InnerText, this);
                        }
                        else if (xmlNode.Name == "Rectangle")
                        {
                            markFeature = RectangleFeature.CreateFromText(xmlNode.InnerText, this);
                        }
                        else if (xmlNode.Name == "Circle")
                        {
                            markFeature = CircleFeature.CreateFromText(xmlNode.InnerText, this);
                        }
                        else if (xmlNode.Name == "Ellipse")
                        {
                            markFeature = EllipseFeature.CreateFromText(xmlNode.InnerText, this);
                        }
                        else if (xmlNode.Name == "Curve")
                        {
                            markFeature = CurveFeature.CreateFromText(xmlNode.InnerText, this);
                        }
                        else if (xmlNode.Name == "ClosedCurveFeature")
                        {
                            markFeature = ClosedCurveFeature.CreateFromText(xmlNode.InnerText, this);
                        }

                        if (markFeature != null)
                        {
                            try
                            {
                                markFeature.Name = xmlNode.Attributes["Name"].Value.ToString();
                                markFeature.Index = int.Parse(xmlNode.Attributes["Index"].Value.ToString());
                                markFeature.TypeSubIndex = int.Parse(xmlNode.Attributes["TypeSubIndex"].Value.ToString());
                                markFeature.LineWidth = double.Parse(xmlNode.Attributes["LineWidth"].Value.ToString());
                                markFeature.Description = xmlNode.Attributes["Description"].Value.ToString();
                                markFeature.UpdateText();

                                var markColor = xmlNode.Attributes["Color"].Value.ToString().Split();
                                markFeature.MarkColor = System.Windows.Media.Color.FromArgb((byte)int.Parse(markColor[0]), (byte)int.Parse(markColor[1]), (byte)int.Parse(markColor[2]), (byte)int.Parse(markColor[3]));

                            }
                            catch
                            {

                            }
                            MarkFeatures.Add(markFeature);
                        }
                    }

                    if (MarkFeatures != null && MarkFeatures.Count > 1)
                    {
                        var list = MarkFeatures.OrderBy(f => f.Index).ToList();
                        MarkFeatures.Clear();
                        foreach (var markf in list)
                        {
                            MarkFeatures.Add(markf);
                        }
                    }

                    RefreshMarkFeatureIndexes();
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// 标记接口移除
        /// </summary>
        public void Remove(MarkFeature markFeature)
        {
            EditLayer?.TryRemove(markFeature);
            ControlledPointLayer?.TryRemove(markFeature?.ControlledPoints?.MovePointFeature);
            foreach (var point in markFeature?.ControlledPoints?.BoundaryPointFeatures)
            {
                ControlledPointLayer?.TryRemove(point);
            }
            EditLayer?.TryRemove(markFeature.LabelFeature);
            MarkFeatures?.Remove(markFeature);
            RefreshMarkFeatureIndexes();

            EditLayer?.DataHasChanged();
            SaveMarks();
        }

        /// <summary>
        /// Navigate to markFeature
        /// </summary>
        public void NavigateTo(MarkFeature item)
        {
            if (MapControl != null)
            {
                MapControl.Navigator.NavigateTo(item.Geometry.BoundingBox);
            }
        }

        /// <summary>
        /// 屏幕截图
        /// </summary>
        [RelayCommand]
        public void Screenshot()
        {
            ScreenshotTriggered?.Invoke(this, EventArgs.Empty);
        }

        public void SetMagnifierCapturetPoint(Mapsui.Geometries.Point center)
        {
            _magCaptureThread?.SetPoint(center);
        }

        /// <summary>
        /// 自动播放Slide
        /// </summary>
        public void AutoPlay()
        {
            if (SlideSource == null) return;

            var autoPlayDialog = new AutoPlayDialog(this);
            autoPlayDialog.Owner = Application.Current.MainWindow;
            autoPlayDialog.ShowDialog();
        }

		public void CellCounting()
		{
			if (CountingAreaManager == null) return;

			if (_cellCountDialog == null)
			{
                _cellCountDialog = new CellCountDialog(CountingAreaManager, MainModel);
                _cellCountDialog.Owner = Application.Current.MainWindow;
				_cellCountDialog.Closed += _cellCountDialog_Closed;
                CountingAreaManager.MarkCell = true;
                _cellCountDialogHiddenByPageSwitch = false;
				_cellCountDialog.Show();
			}
		}

		public void UpdateCellCountDialogVisibility(PageType windowPageType)
		{
			if (_cellCountDialog == null)
			{
				_cellCountDialogHiddenByPageSwitch = false;
				return;
			}

			if (windowPageType == PageType.MapPage)
			{
				if (_cellCountDialog.IsVisible)
				{
					_cellCountDialog.Hide();
					_cellCountDialogHiddenByPageSwitch = true;
				}
				return;
			}

			if (windowPageType == PageType.SlicePage && _cellCountDialogHiddenByPageSwitch)
			{
				_cellCountDialog.Show();
				_cellCountDialogHiddenByPageSwitch = false;
			}
		}

		private void _cellCountDialog_Closed(object sender, EventArgs e)
		{
			CountingAreaManager.EditMode = EditMode.None;
			CountingAreaManager.MarkCell = false;
			_cellCountDialogHiddenByPageSwitch = false;
			_cellCountDialog = null;

			Application.Current.MainWindow.Activate();
		}

        /// <summary>
        /// 垂直导航
        /// </summary>
        public List<Mapsui.Geometries.Point> GetVNavigatePoints()
        {
            List<Mapsui.Geometries.Point> points = new List<Mapsui.Geometries.Point>();
            if (MapControl != null)
            {
                BoundingBox box = SlideSource.Schema.Extent.ToBoundingBox();

                Mapsui.Geometries.Quad windows = MapControl.Viewport.WindowExtent;

                var windowW = windows.BottomRight.X - windows.BottomLeft.X;
                var windowH = windows.TopRight.Y - windows.BottomRight.Y;

                double y = MapControl.Viewport.Center.Y;
                double x = MapControl.Viewport.Center.X;

                bool down = true;
                while (x < box.BottomRight.X + windowW)
                {
                    while ((down && y > box.BottomRight.Y) || (!down && y < box.TopRight.Y))
                    {
                        if (down)
                        {
                            y -= windowH;
                        }
                        else
                        {
                            y += windowH;
                        }

                        points.Add(new Mapsui.Geometries.Point(x, y));
                    }

                    x += windowW;
                    points.Add(new Mapsui.Geometries.Point(x, y));

                    if (down)
                    {
                        y = box.BottomRight.Y;
                    }
                    else
                    {
                        y = box.TopRight.Y;
                    }
                    down = !down;
                }
            }
            return points;
        }

        /// <summary>
        /// 水平导航
        /// </summary>
        public List<Mapsui.Geometries.Point> GetHNavigatePoints()
        {
            List<Mapsui.Geometries.Point> points = new List<Mapsui.Geometries.Point>();
            if (MapControl != null)
            {
                BoundingBox box = SlideSource.Schema.Extent.ToBoundingBox();

                Mapsui.Geometries.Quad windows = MapControl.Viewport.WindowExtent;

                var windowW = windows.BottomRight.X - windows.BottomLeft.X;
                var windowH = windows.TopRight.Y - windows.BottomRight.Y;

                double y = MapControl.Viewport.Center.Y;
                double x = MapControl.Viewport.Center.X;

                bool right = true;
                while (y > box.BottomRight.Y - windowH)
                {
                    while ((right && x < box.BottomRight.X) || (!right && x > box.TopLeft.X))
                    {
                        if (right)
                        {
                            x += windowW;
                        }
                        else
                        {
                            x -= windowW;
                        }

                        points.Add(new Mapsui.Geometries.Point(x, y));
                    }

                    y -= windowH;
                    points.Add(new Mapsui.Geometries.Point(x, y));

                    if (right)
                    {
                        x = box.BottomRight.X;
                    }
                    else
                    {
                        x = box.TopLeft.X;
                    }
                    right = !right;
                }
            }
            return points;
        }

        public void MainMap_MouseWheel(MapControl mainMap, MouseWheelEventArgs e)
        {
            MainModel?.MapMouseWheel(mainMap, e);
        }

        public void Fling(MapControl mainMap, Mapsui.UI.SwipedEventArgs e)
        {
            MainModel?.Fling(mainMap, e);
        }

        public bool IsSyncMap()
        {
            return MainModel != null && MainModel.SyncMap;
        }

        public void StopNavigatorRunningAnimation(MapControl mainMap)
        {
            MainModel?.StopNavigatorRunningAnimation(mainMap);
        }

        public void ViewportTransform(MapControl mainMap, Mapsui.Geometries.Point currentMousePosition, Mapsui.Geometries.Point previousMousePosition)
        {
            MainModel?.ViewportTransform(mainMap, currentMousePosition, previousMousePosition);
        }

        public void PresetUnderLensDiameter()
        {
            UnderLensDiameterPreset = this.UnderLensDiameter;
        }

        [RelayCommand]
        private void UnderLensDiameterSave()
        {
            UnderLensDiameter = UnderLensDiameterPreset;
            UnderLensDiameterChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// 上移
        /// </summary>
        public void MoveMapUp()
        {
            MoveMap(new Mapsui.Geometries.Point(0, MoveStep));
        }

        /// <summary>
        /// 左移
        /// </summary>
        public void MoveMapLeft()
        {
            MoveMap(new Mapsui.Geometries.Point(-MoveStep, 0));
        }

        /// <summary>
        /// 右移
        /// </summary>
        public void MoveMapRight()
        {
            MoveMap(new Mapsui.Geometries.Point(MoveStep, 0));
        }

        /// <summary>
        /// 下移
        /// </summary>
        public void MoveMapDown()
        {
            MoveMap(new Mapsui.Geometries.Point(0, -MoveStep));
        }

        public void MoveMap(Mapsui.Geometries.Point point)
        {
            MapControl?.Navigator.CenterOn(MapControl.Viewport.Center + point, 200, null);
        }

        public void OpenSlice(string filePath)
        {
            MainModel?.OpenSlice(filePath);
        }

        public void CloseSlice()
        {
            CloseCurrentSliceResources(true);
        }

        public void CloseSliceForRename()
        {
            SaveMarks();
            CloseCurrentSliceResources(true);
        }

        private void CloseCurrentSliceResources(bool resetViewState, bool keepOpeningIndicator = false)
        {
            _openSliceVersion++;
            if (!keepOpeningIndicator)
            {
                IsOpeningSlice = false;
            }
            _pendingInitialFitOpenSliceVersion = null;

            var slideTileLayer = SlideTileLayer;
            var slideSource = SlideSource;

            slideTileLayer?.AbortFetch();
            slideTileLayer?.ClearCache();

            if (MapControl != null)
            {
                MapControl.Map.Layers.Clear();
                MapControl.Map.Limiter.ZoomLimits = null;
            }

            DisposePreviewMats();

            LabelImage = null;
            PreviewImage = null;
            MacroImage = null;
            RmacroImage = null;
            BoundingBox = null;
            DPTSlide = null;
            SlideSource = null;
            SlideTileLayer = null;
            ControlledPointLayer = null;
            EditLayer = null;
            AreaLayer = null;
            CellMarkLayer = null;
            CountingAreaManager = null;

            slideSource?.Dispose();

            if (resetViewState)
            {
                if (_cellCountDialog != null)
                {
                    _cellCountDialog.Close();
                    _cellCountDialog = null;
                }

                SliceItem = null;
                SliceNotOpened = true;
                FileSize = null;
                ImagePixels = null;
                ScanningTime = null;
                FieldOfViewVisible = false;
                ZLevelPanelVisible = false;
                ZMinimum = null;
                ZMaximum = null;
                MarkFeatures.Clear();
            }

            MapControl?.Refresh();
        }

        private void DisposePreviewMats()
        {
            PreviewImageMat?.Dispose();
            PreviewImageMat = null;

            PreviewImageMatSource?.Dispose();
            PreviewImageMatSource = null;
        }

        private static bool TryResolveCspAppMag(
            IReadOnlyDictionary<string, object> externInfo,
            out double mag)
        {
            mag = 0;
            if (externInfo.TryGetValue("CSP.ScanRatio", out var scanRatioObj) && scanRatioObj != null)
            {
                var scanRatio = Convert.ToSingle(scanRatioObj);
                if (scanRatio > 0.001f)
                {
                    mag = NormalizeCspScanMagnification(scanRatio);
                    return true;
                }
            }

            if (externInfo.TryGetValue("CSP.Mpp", out var mppObj) && mppObj != null)
            {
                var mpp = Convert.ToSingle(mppObj);
                if (mpp > 1e-6f)
                {
                    mag = NormalizeCspScanMagnification(10.0 / mpp);
                    return true;
                }
            }

            return false;
        }

        private static double NormalizeCspScanMagnification(double mag)
        {
            ReadOnlySpan<double> standardMagnifications = stackalloc double[]
            {
                OpeningSliceAutoCloseBaseAppMag,
                40,
                60,
                DefaultMaxScaleBarValue
            };

            foreach (var standardMag in standardMagnifications)
            {
                if (Math.Abs(mag - standardMag) <= Math.Max(0.75, standardMag * 0.03))
                {
                    return standardMag;
                }
            }

            return Math.Round(mag, MidpointRounding.AwayFromZero);
        }

        internal void OnKeyDown(Key key)
        {
            if (Key.Left == key)
            {
                MoveMapLeft();
            }
            else if (Key.Right == key)
            {
                MoveMapRight();
            }
            else if (Key.Up == key)
            {
                MoveMapUp();
            }
            else if (Key.Down == key)
            {
                MoveMapDown();
            }
        }
    }
}
