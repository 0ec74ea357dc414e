/*
 * Loads and saves slide annotation marks as an XML file in a "marks" folder next to the slide. It
 * also turns mouse events into drawing, moving and reshaping those marks, pans and zooms the map,
 * keeps the navigation-map frame and browsing track up to date, and releases slide resources on
 * close. LoadMarks fills MarkFeatures, the mouse handlers change them, and SaveMarks writes them
 * back after a drag ends or a mark is removed. The mouse handlers share state through
 * _drawingFeature, _movingFeature, _changingFeature and _mouseDownScreenPosition, so a gesture
 * depends on their order: button down, moves, then button up. While the cell-count dialog is open,
 * every mouse event goes to CountingAreaManager. With MainModel.SyncMap set, navigation and zoom
 * are repeated on the other maps through MainModel.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using d_Viewer.Editing;
using BruTile;
using Mapsui;
using Mapsui.Geometries;
using Mapsui.Layers;
using Mapsui.Providers;
using Mapsui.Utilities;
using Mapsui.UI;
using Mapsui.UI.Wpf;
using Mapsui.Styles;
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
using OpenSlideSharp;
using OpenSlideSharp.BruTile;
using OpenSlideSharp.BruTile.DPTSlide;

namespace d_Viewer
{
    public partial class MapPageViewModel : ColorParamsModel
    {
        /// <summary>
        /// Reads the marks file for a slide path. The path is the slide's folder plus "marks\" plus
        /// the full slide file name plus ".xml", so "C:\s\a.svs" gives "C:\s\marks\a.svs.xml". If
        /// the file does not exist, the method returns and nothing changes.
        /// </summary>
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

                    // A missing counter attribute hands null to int.Parse, which throws. The outer
                    // catch then shows the error before any feature has been read.
                    CurMaxIndex = int.Parse(root.Attributes["CurMaxIndex"]?.Value);
                    CurMaxLineIndex = int.Parse(root.Attributes["CurMaxLineIndex"]?.Value);
                    CurMaxArrowLineIndex = int.Parse(root.Attributes["CurMaxArrowLineIndex"]?.Value);
                    CurMaxRectIndex = int.Parse(root.Attributes["CurMaxRectIndex"]?.Value);
                    CurCircleIndex = int.Parse(root.Attributes["CurCircleIndex"]?.Value);
                    CurMaxEllipseIndex = int.Parse(root.Attributes["CurMaxEllipseIndex"]?.Value);
                    CurMaxCurveIndex = int.Parse(root.Attributes["CurMaxCurveIndex"]?.Value);

                    // Each child element name selects a parser. Unknown names leave markFeature
                    // null, and those elements are skipped. The names must match the ones
                    // SaveMarks writes, including the literal "ClosedCurveFeature".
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
                            // The attributes are read in sequence inside their own try. A missing
                            // or malformed attribute stops the remaining assignments, but the
                            // feature is still added with whatever was set before the failure.
                            // UpdateText runs before the colour is parsed, so a bad colour leaves
                            // the text updated and the colour at its default.
                            try
                            {
                                markFeature.Name = xmlNode.Attributes["Name"].Value.ToString();
                                markFeature.Index = int.Parse(xmlNode.Attributes["Index"].Value.ToString());
                                markFeature.TypeSubIndex = int.Parse(xmlNode.Attributes["TypeSubIndex"].Value.ToString());
                                markFeature.LineWidth = double.Parse(xmlNode.Attributes["LineWidth"].Value.ToString());
                                markFeature.Description = xmlNode.Attributes["Description"].Value.ToString();
                                markFeature.UpdateText();

                                // Split() with no arguments splits on whitespace, which matches
                                // the "A R G B" string SaveMarks writes. The byte casts are
                                // unchecked by default, so a value such as 256 wraps to 0.
                                var markColor = xmlNode.Attributes["Color"].Value.ToString().Split();
                                markFeature.MarkColor = System.Windows.Media.Color.FromArgb((byte)int.Parse(markColor[0]), (byte)int.Parse(markColor[1]), (byte)int.Parse(markColor[2]), (byte)int.Parse(markColor[3]));

                            }
                            catch
                            {

                            }
                            MarkFeatures.Add(markFeature);
                        }
                    }

                    // Features are re-sorted by Index. Because OrderBy is stable, marks with equal
                    // indexes keep their file order. The list is cleared and refilled rather than
                    // replaced, so the same collection instance is kept.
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
            catch (Exception ex)
            {
                // Any failure shows the path and the message to the user. Features added before
                // the failure stay in MarkFeatures.
                HandyMessageBox.Show(Application.Current.MainWindow, markFilePath + "\n" + ex.Message, (string)Application.Current.FindResource("Error"), MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
            }
        }

        /// <summary>
        /// 保存切片的标记到 marks\<文件名>.xml（LoadMarks 读取的格式）
        /// </summary>
        public void SaveMarks()
        {
            // Without an open slice there is no path to write to.
            if (SliceItem == null || string.IsNullOrEmpty(SliceItem.FullPath))
            {
                return;
            }
            var fileName = SliceItem.FullPath;
            var markFilePath = Path.GetDirectoryName(fileName) + "\\" + @"marks\" + Path.GetFileName(fileName) + ".xml";
            // A slide that has no marks and no marks file gets no empty file. Once a file exists,
            // saving with zero marks rewrites it with only the root and its counters.
            if (MarkFeatures.Count == 0 && !File.Exists(markFilePath))
            {
                return;
            }
            try
            {
                var xmlDocument = new XmlDocument();
                var root = xmlDocument.CreateElement("Marks");
                xmlDocument.AppendChild(root);
                root.SetAttribute("CurMaxIndex", CurMaxIndex.ToString());
                root.SetAttribute("CurMaxLineIndex", CurMaxLineIndex.ToString());
                root.SetAttribute("CurMaxArrowLineIndex", CurMaxArrowLineIndex.ToString());
                root.SetAttribute("CurMaxRectIndex", CurMaxRectIndex.ToString());
                root.SetAttribute("CurCircleIndex", CurCircleIndex.ToString());
                root.SetAttribute("CurMaxEllipseIndex", CurMaxEllipseIndex.ToString());
                root.SetAttribute("CurMaxCurveIndex", CurMaxCurveIndex.ToString());

                foreach (var markFeature in MarkFeatures)
                {
                    // Switch arms are tested in order and the first match wins. ClosedCurveFeature
                    // is placed before CurveFeature, so if one derives from the other, swapping
                    // the arms would save closed curves as "Curve".
                    string nodeName = markFeature switch
                    {
                        OneVerticeFeature => "Point",
                        LineFeature => "Line",
                        ArrowLineFeature => "ArrowLine",
                        RectangleFeature => "Rectangle",
                        CircleFeature => "Circle",
                        EllipseFeature => "Ellipse",
                        ClosedCurveFeature => "ClosedCurveFeature",
                        CurveFeature => "Curve",
                        _ => null
                    };
                    // Mark types with no element name are left out of the file.
                    if (nodeName == null)
                    {
                        continue;
                    }

                    var node = xmlDocument.CreateElement(nodeName);
                    // 闭合曲线不写闭合点，加载时 CreateAuxiliaryDisplay 会再补上
                    node.InnerText = markFeature is ClosedCurveFeature cc ? new LineString(cc.LineString.Vertices.SkipLast(1)).AsText() : markFeature.Geometry.AsText();
                    node.SetAttribute("Name", markFeature.Name);
                    node.SetAttribute("Index", markFeature.Index.ToString());
                    node.SetAttribute("TypeSubIndex", markFeature.TypeSubIndex.ToString());
                    // ToString here and double.Parse in LoadMarks both use the current culture, so
                    // the value round-trips on the same culture.
                    node.SetAttribute("LineWidth", markFeature.LineWidth.ToString());
                    node.SetAttribute("Description", markFeature.Description);
                    // The colour is taken from the first style's line colour, not from MarkColor.
                    // If the first style is not a VectorStyle, the cast throws and the save ends
                    // in the catch with nothing written.
                    var color = ((VectorStyle)markFeature.Styles.First()).Line.Color;
                    // The A R G B order matches the argument order of Color.FromArgb in LoadMarks.
                    node.SetAttribute("Color", $"{color.A} {color.R} {color.G} {color.B}");
                    root.AppendChild(node);
                }

                // Creates the marks folder when it is missing. If the folder already exists, this
                // does nothing.
                Directory.CreateDirectory(Path.GetDirectoryName(markFilePath));
                xmlDocument.Save(markFilePath);
            }
            catch (Exception ex)
            {
                // Save failures are only logged; the user sees no message.
                LogManager.GetCurrentClassLogger().Error(ex, "Failed to save marks to {Path}", markFilePath);
            }
        }

        /// <summary>
        /// 标记接口移除
        /// </summary>
        public void Remove(MarkFeature markFeature)
        {
            // The mark, its move handle, each boundary handle and its label are taken off their
            // layers. Only then is it removed from the list, the indexes refreshed, the layer
            // redrawn and the result saved, so the removal is still there after the next load.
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
                // Fits the mark's bounding box in the view. Unlike the point overload of
                // NavigateTo, this does not repeat the move on synced maps.
                MapControl.Navigator.NavigateTo(item.Geometry.BoundingBox);
            }
        }

        /// <summary>
        /// 屏幕截图
        /// </summary>
        [RelayCommand]
        public void Screenshot()
        {
            // Only raises the event; subscribers take the actual capture.
            ScreenshotTriggered?.Invoke(this, EventArgs.Empty);
        }

        public void SetMagnifierCapturetPoint(Mapsui.Geometries.Point center)
        {
            // Forwards the centre point to the magnifier capture thread when one exists.
            _magCaptureThread?.SetPoint(center);
        }

        /// <summary>
        /// 自动播放Slide
        /// </summary>
        public void AutoPlay()
        {
            // Without an open slide source there is nothing to play. The dialog is modal, so this
            // call blocks until it closes.
            if (SlideSource == null) return;

            var autoPlayDialog = new AutoPlayDialog(this);
            autoPlayDialog.Owner = Application.Current.MainWindow;
            autoPlayDialog.ShowDialog();
        }

		/// <summary>
		/// Creates the dialog only once. While it exists, later calls do nothing. Setting MarkCell
		/// and keeping _cellCountDialog non-null is what sends mouse events to CountingAreaManager
		/// in the handlers below. Show is modeless, so the map stays usable.
		/// </summary>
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

		/// <summary>
		/// Hides the open dialog when the window switches to MapPage and remembers that the page
		/// switch hid it. On SlicePage it is shown again only if that flag is set, so a dialog
		/// hidden for any other reason stays hidden. Other page types change nothing.
		/// </summary>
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

		/// <summary>
		/// Clearing _cellCountDialog ends the routing of mouse events to the counting manager and
		/// lets CellCounting create a new dialog later. The flag is reset so a later SlicePage
		/// switch does not try to show a closed dialog.
		/// </summary>
		private void _cellCountDialog_Closed(object sender, EventArgs e)
		{
			if (CountingAreaManager != null)//关闭切片时计数管理器已先置空
			{
				CountingAreaManager.EditMode = EditMode.None;
				CountingAreaManager.MarkCell = false;
			}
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

                // The window size in world units is read from the corners of the viewport's window
                // quad.
                var windowW = windows.BottomRight.X - windows.BottomLeft.X;
                var windowH = windows.TopRight.Y - windows.BottomRight.Y;

                double y = MapControl.Viewport.Center.Y;
                double x = MapControl.Viewport.Center.X;

                bool down = true;
                // Columns continue until x has passed one window width beyond the right edge of
                // the slide.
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

        /// <summary>
        /// The wheel, fling, sync query, animation stop and viewport transform calls below are all
        /// forwarded to MainModel, which coordinates the maps. Without MainModel they do nothing,
        /// and IsSyncMap returns false.
        /// </summary>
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

        /// <summary>
        /// Copies the live diameter into the preset, so the preset can be edited without touching
        /// the live value until UnderLensDiameterSave commits it.
        /// </summary>
        public void PresetUnderLensDiameter()
        {
            UnderLensDiameterPreset = this.UnderLensDiameter;
        }

        [RelayCommand]
        private void UnderLensDiameterSave()
        {
            // The committed value is set before the event is raised, so handlers read the new
            // diameter.
            UnderLensDiameter = UnderLensDiameterPreset;
            UnderLensDiameterChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// 上移
        /// </summary>
        public void MoveMapUp()
        {
            // World Y grows upward, so a positive Y offset moves the view centre up. MoveStep is
            // added to world coordinates.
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
            // Recentres on the offset point with a 200 ms animation and no easing. Nothing happens
            // without a MapControl.
            MapControl?.Navigator.CenterOn(MapControl.Viewport.Center + point, 200, null);
        }

        public void OpenSlice(string filePath)
        {
            MainModel?.OpenSlice(filePath);
        }

        public void CloseSlice()
        {
            // Closes without saving. Marks that were not saved by earlier edits are cleared by the
            // reset.
            CloseCurrentSliceResources(true);
        }

        public void CloseSliceForRename()
        {
            // Saving has to come first, because the reset below sets SliceItem to null and clears
            // MarkFeatures, after which SaveMarks would return without writing.
            SaveMarks();
            CloseCurrentSliceResources(true);
        }

        /// <summary>
        /// Tears down everything tied to the open slide. With resetViewState set, it also closes
        /// the cell-count dialog, clears the slide details and empties MarkFeatures.
        /// </summary>
        private void CloseCurrentSliceResources(bool resetViewState, bool keepOpeningIndicator = false)
        {
            // Incrementing the version means any value stored from an earlier open no longer
            // equals the current one.
            _openSliceVersion++;
            if (!keepOpeningIndicator)
            {
                IsOpeningSlice = false;
            }
            _pendingInitialFitOpenSliceVersion = null;

            // The layer and source are kept in locals so they can still be aborted and disposed
            // after the properties are set to null.
            var slideTileLayer = SlideTileLayer;
            var slideSource = SlideSource;

            // Tile fetching is stopped and the cache emptied before the source behind it is
            // disposed.
            slideTileLayer?.AbortFetch();
            slideTileLayer?.ClearCache();

            // An unfinished drawing is dropped. The zoom limits and pan lock it may have left are
            // reset just below.
            _drawingFeature = null;
            if (MapControl != null)
            {
                MapControl.Map.Layers.Clear();
                MapControl.Map.Limiter.ZoomLimits = null;
                MapControl.Map.PanLock = false;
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

            // The source is disposed last, after no property refers to it any more.
            slideSource?.Dispose();

            if (resetViewState)
            {
                if (_cellCountDialog != null)
                {
                    // Close raises the Closed handler, which also sets _cellCountDialog to null.
                    // CountingAreaManager is already null by this point, so the handler skips its
                    // counting reset.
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

        /// <summary>
        /// Each mat is set to null after disposal, so calling this again does not dispose the same
        /// mat twice.
        /// </summary>
        private void DisposePreviewMats()
        {
            PreviewImageMat?.Dispose();
            PreviewImageMat = null;

            PreviewImageMatSource?.Dispose();
            PreviewImageMatSource = null;
        }

        /// <summary>
        /// Works out a standard magnification from slide metadata. "CSP.ScanRatio" is used first;
        /// otherwise the value is 10 divided by "CSP.Mpp". The small thresholds reject zero and
        /// negative values and avoid dividing by zero. Example: an Mpp of 0.25 gives 10 / 0.25 =
        /// 40, which normalises to 40. Convert.ToSingle throws on values it cannot convert, and
        /// that exception is not caught here.
        /// </summary>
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

        /// <summary>
        /// Snaps a value to 20, 40, 60 or 80 when it is within max(0.75, 3%) of one of them. The
        /// tolerances are 0.75, 1.2, 1.8 and 2.4, so 39.2 becomes 40. Other values are rounded half
        /// away from zero: an Mpp of 0.26 gives 38.46, which is too far from 40 and becomes 38, and
        /// 22.5 becomes 23.
        /// </summary>
        private static double NormalizeCspScanMagnification(double mag)
        {
            ReadOnlySpan<double> standardMagnifications = stackalloc double[]
            {
                20,
                40,
                60,
                80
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

        /// <summary>
        /// Arrow keys pan by one step; all other keys are ignored.
        /// </summary>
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

        #region 标注的绘制、移动与变形

        /// <summary>
        /// 控制点的命中半径（像素）
        /// </summary>
        private const double ControlledPointHitRadius = 8;

        /// <summary>
        /// 鼠标左键按下：结束正在绘制的标注，或选中标注的控制点开始移动/变形
        /// </summary>
        public void LeftButtonDown(MapControl mainMap, MouseButtonEventArgs e)
        {
            // While the cell-count dialog is open, clicks go to the counting manager and mark
            // editing is skipped completely.
            if (CountingAreaManager != null && _cellCountDialog != null)
            {
                CountingAreaManager.LeftButtonDown(mainMap, e);
                return;
            }
            if (EditLayer == null)
            {
                return;
            }

            // The press position in screen pixels is stored. MouseLeftButtonUp uses it to tell a
            // click from a drag.
            _mouseDownScreenPosition = e.GetPosition(mainMap).ToMapsui();
            if (_drawingFeature != null)
            {
                //再次单击结束绘制（单击处为终点；未移动鼠标时圆、椭圆也有外环）
                _drawingFeature.Drawing(mainMap.Viewport.ScreenToWorld(_mouseDownScreenPosition));
                FinishDrawing();
                e.Handled = true;
                return;
            }

            // Handles can only be grabbed when no drawing mode is active and the marks are
            // visible.
            if (EditMode == EditMode.None && MarksVisible)
            {
                var worldPosition = mainMap.Viewport.ScreenToWorld(_mouseDownScreenPosition);
                //控制点层在标注层之下，标注本身会先被命中：按控制点的屏幕距离查找
                var controlledPoint = ControlledPointLayer?.GetFeatures().OfType<ControlledPointFeature>().LastOrDefault(
                    f => mainMap.Viewport.WorldToScreen((Mapsui.Geometries.Point)f.Geometry).Distance(_mouseDownScreenPosition) <= ControlledPointHitRadius);
                // LastOrDefault picks the last handle, in layer order, within 8 pixels of the
                // press. A move handle starts translating the whole mark. A boundary handle starts
                // reshaping it, and is recorded on ControlledPoints so Changing knows which handle
                // is dragged. PanLock stops the map from panning while the mouse drags.
                if (controlledPoint != null && controlledPoint.MarkFeature != null)
                {
                    if (controlledPoint.PointType == ControlledPointType.MovePoint)
                    {
                        _movingFeature = controlledPoint.MarkFeature;
                        _lastTimeWorldPositionForMove = worldPosition;
                    }
                    else
                    {
                        _changingFeature = controlledPoint.MarkFeature;
                        _changingFeature.ControlledPoints.ChangingBoundaryFeature = controlledPoint;
                        _lastTimeWorldPositionForChange = worldPosition;
                    }
                    mainMap.Map.PanLock = true;
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// 鼠标移动：绘制中的标注跟随鼠标，或移动/变形选中的标注
        /// </summary>
        public void MouseMove(MapControl mainMap, MouseEventArgs e)
        {
            // Sends mouse moves to the counting manager while the counting dialog is open.
            if (CountingAreaManager != null && _cellCountDialog != null)
            {
                CountingAreaManager.MouseMove(mainMap, e);
                return;
            }
            if (EditLayer == null)
            {
                return;
            }

            var worldPosition = mainMap.Viewport.ScreenToWorld(e.GetPosition(mainMap).ToMapsui());
            // While a mark is being drawn, its free point follows the cursor whether or not a
            // button is pressed. Clearing RenderedGeometry makes the renderer rebuild it from the
            // changed geometry.
            if (_drawingFeature != null)
            {
                _drawingFeature.Drawing(worldPosition);
                _drawingFeature.RenderedGeometry?.Clear();
                EditLayer.DataHasChanged();
            }
            else if (e.LeftButton == MouseButtonState.Pressed && _movingFeature != null)
            {
                // Only the change since the last event is applied, and the reference point is then
                // updated so changes do not add up twice. Example: last (100,100) and now (103,98)
                // give (3,-2).
                _movingFeature.Moving(worldPosition - _lastTimeWorldPositionForMove);
                _lastTimeWorldPositionForMove = worldPosition;
                RefreshMarkFeature(_movingFeature);
            }
            else if (e.LeftButton == MouseButtonState.Pressed && _changingFeature != null)
            {
                _changingFeature.Changing(worldPosition - _lastTimeWorldPositionForChange);
                _lastTimeWorldPositionForChange = worldPosition;
                RefreshMarkFeature(_changingFeature);
            }
        }

        /// <summary>
        /// 鼠标左键释放：单击开始绘制新标注，或结束移动/变形并保存
        /// </summary>
        public void MouseLeftButtonUp(MapControl mainMap, MouseButtonEventArgs e)
        {
            // Sends button releases to the counting manager while the counting dialog is open.
            if (CountingAreaManager != null && _cellCountDialog != null)
            {
                CountingAreaManager.MouseLeftButtonUp(mainMap, e);
                return;
            }
            if (EditLayer == null)
            {
                return;
            }

            // Ending a move or reshape clears the drag state, unlocks panning and writes the marks
            // file.
            if (_movingFeature != null || _changingFeature != null)
            {
                if (_changingFeature != null)
                {
                    _changingFeature.ControlledPoints.ChangingBoundaryFeature = null;
                }
                _movingFeature = null;
                _changingFeature = null;
                mainMap.Map.PanLock = false;
                SaveMarks();
                return;
            }

            var screenPosition = e.GetPosition(mainMap).ToMapsui();
            // A new mark starts only in a drawing mode, with nothing being drawn, and when press
            // and release are under 4 pixels apart. Example: (10,10) to (12,13) is 3.6 pixels, so
            // it counts as a click; a longer drag pans instead. FinishDrawing sets the press
            // position to null, so the release of the finishing click cannot start another mark.
            if (EditMode != EditMode.None && _drawingFeature == null && IsClick(screenPosition, _mouseDownScreenPosition))
            {
                // NewFeature may return null; in that case nothing is added and panning stays
                // unlocked.
                _drawingFeature = MarkFeature.NewFeature(EditMode, mainMap.Viewport.ScreenToWorld(screenPosition), this);
                if (_drawingFeature != null)
                {
                    LastStepEditMode = EditMode;
                    EditLayer.Add(_drawingFeature);
                    EditLayer.DataHasChanged();
                    mainMap.Map.PanLock = true;
                    // Shapes other than points stay in _drawingFeature until the next left press
                    // finishes them in LeftButtonDown.
                    if (_drawingFeature is OneVerticeFeature)
                    {
                        //点标注单击即完成
                        FinishDrawing();
                    }
                }
            }
        }

        /// <summary>
        /// 完成绘制：添加标签与控制点，加入标注列表
        /// </summary>
        private void FinishDrawing()
        {
            // _drawingFeature and the press position are cleared before the labels and handles are
            // created, so later mouse events no longer treat the mark as being drawn.
            var feature = _drawingFeature;
            _drawingFeature = null;
            _mouseDownScreenPosition = null;
            feature.CreateAuxiliaryDisplay(this);
            MarkFeatures.Add(feature);
            // With continuous annotation on, the drawing mode stays active for the next mark.
            if (!ContinuouslyAnnotation)
            {
                EditMode = EditMode.None;
            }
            if (MapControl != null)
            {
                MapControl.Map.PanLock = false;
            }
            OnFeatureAdded?.Invoke(feature);
        }

        private void RefreshMarkFeature(MarkFeature markFeature)
        {
            // Clears the cached rendered geometry of the mark, its label and every handle, then
            // notifies both layers so each part is redrawn at its new position.
            markFeature.RenderedGeometry?.Clear();
            markFeature.LabelFeature?.RenderedGeometry?.Clear();
            markFeature.ControlledPoints?.MovePointFeature?.RenderedGeometry?.Clear();
            markFeature.ControlledPoints?.BoundaryPointFeatures.ForEach(i => i.RenderedGeometry?.Clear());
            EditLayer?.DataHasChanged();
            ControlledPointLayer?.DataHasChanged();
        }

        private static bool IsClick(Mapsui.Geometries.Point screenPosition, Mapsui.Geometries.Point mouseDownScreenPosition)
        {
            // A missing press position, for example after a drawing has just finished, never
            // counts as a click.
            if (mouseDownScreenPosition == null || screenPosition == null)
            {
                return false;
            }
            return mouseDownScreenPosition.Distance(screenPosition) < 4;
        }

        #endregion

        #region 视野变化、导航图与浏览轨迹

        /// <summary>
        /// 视野变化：更新倍率、导航图的视野框与浏览轨迹
        /// </summary>
        public void ViewportChanged(MapControl mainMap, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Without a slide, its bounds or a viewport there is nothing to update.
            if (SlideSource == null || BoundingBox == null || mainMap?.Viewport == null)
            {
                return;
            }

            var viewport = mainMap.Viewport;
            // The scale bar is recalculated only when the resolution or viewport size changes;
            // plain panning skips it.
            if (viewport.Resolution != _lastResolution || viewport.Width != _lastWidth || viewport.Height != _lastHeight)
            {
                _lastResolution = viewport.Resolution;
                _lastWidth = viewport.Width;
                _lastHeight = viewport.Height;
                RefreshScaleBarValue();
            }

            UpdateNavigationRect(viewport.Extent);
            UpdateNavigationTrack(viewport.Center.X, viewport.Center.Y);
        }

        /// <summary>
        /// 由当前视野范围计算导航图上的视野框及其到导航图四边的引导线
        /// </summary>
        internal void UpdateNavigationRect(BoundingBox extent)
        {
            // Maps the world view extent to navigation-map pixels, with Y flipped because world Y
            // grows upward and pixel Y grows downward. Example: slide top-left (0,1000), size 2000
            // by 1000, map 200 by 100, view top-left (500,800), size 400 by 200. That gives left
            // 50, top 20, right 90 and bottom 40.
            if (extent == null || !NavigationMapWidth.HasValue || !NavigationMapHeight.HasValue || BoundingBox.Width <= 0 || BoundingBox.Height <= 0)
            {
                return;
            }

            double mapWidth = NavigationMapWidth.Value;
            double mapHeight = NavigationMapHeight.Value;
            double left = (extent.TopLeft.X - BoundingBox.TopLeft.X) / BoundingBox.Width * mapWidth;
            double top = (BoundingBox.TopLeft.Y - extent.TopLeft.Y) / BoundingBox.Height * mapHeight;
            // Right and bottom are capped at the map size before left and top are clamped at 0, so
            // a view hanging past an edge gives a smaller frame and never a negative size.
            double right = Math.Min(left + extent.Width / BoundingBox.Width * mapWidth, mapWidth);
            double bottom = Math.Min(top + extent.Height / BoundingBox.Height * mapHeight, mapHeight);
            left = Math.Max(left, 0);
            top = Math.Max(top, 0);

            NaviRectLeft = left;
            NaviRectTop = top;
            NaviRectWidth = Math.Max(right - left, 0);
            NaviRectHeight = Math.Max(bottom - top, 0);

            // Each guide line ends on the midpoint of a frame edge: the left and right lines at
            // the vertical centre, the top and bottom lines at the horizontal centre.
            double centerX = left + NaviRectWidth.Value / 2;
            double centerY = top + NaviRectHeight.Value / 2;
            NaviLeftLineX2 = left;
            NaviLeftLineY = centerY;
            NaviTopLineX = centerX;
            NaviTopLineY2 = top;
            NaviRightLineX1 = left + NaviRectWidth.Value;
            NaviRightLineY = centerY;
            NaviBottomLineX = centerX;
            NaviBottomLineY1 = top + NaviRectHeight.Value;
        }

        /// <summary>
        /// 在导航图上记录浏览轨迹（按间隔节流），并写入轨迹日志
        /// </summary>
        private void UpdateNavigationTrack(double centerX, double centerY)
        {
            // Nothing is drawn while tracking is off, when there is no preview image, or before
            // the frame has been computed.
            if (!TrackRecord || PreviewImageMat == null || PreviewImageMat.Empty() || NaviRectWidth == null || NaviRectHeight == null)
            {
                return;
            }

            var now = DateTime.UtcNow;
            // Updates are throttled by NavigationTrackUpdateInterval and skipped when the centre
            // has not moved.
            if (now - _lastNavigationTrackUpdateUtc < NavigationTrackUpdateInterval || (_lastCenter.X == centerX && _lastCenter.Y == centerY))
            {
                return;
            }
            _lastNavigationTrackUpdateUtc = now;
            _lastCenter = new Mapsui.Geometries.Point(centerX, centerY);

            // The frame is drawn cumulatively onto the preview mat as a 1-pixel green rectangle
            // that is at least 1 pixel wide and tall. The mat is then converted again so the bound
            // image shows the new rectangle.
            var rect = new OpenCvSharp.Rect((int)NaviRectLeft.Value, (int)NaviRectTop.Value, Math.Max(1, (int)NaviRectWidth.Value), Math.Max(1, (int)NaviRectHeight.Value));
            Cv2.Rectangle(PreviewImageMat, rect, new Scalar(0, 200, 0), 1);
            PreviewImage = OpenCvSharp.WpfExtensions.BitmapSourceConverter.ToBitmapSource(PreviewImageMat);

            if (MainModel != null && MainModel.RecordTrajectory && !string.IsNullOrEmpty(TrajectoryLogFile))
            {
                // Each log line holds the local time, the centre rounded to whole units and the
                // scale value with one decimal.
                var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {centerX:F0},{centerY:F0} {ScaleBarValue:F1}\n";
                // The file name is copied before the background task starts, so a later change to
                // TrajectoryLogFile does not redirect a pending write.
                var logFile = TrajectoryLogFile;
                System.Threading.Tasks.Task.Run(() =>
                {
                    lock (TrajectoryLogLock)
                    {
                        File.AppendAllText(logFile, line);
                    }
                });
            }
        }

        /// <summary>
        /// The lock is static, so appends from background tasks of every instance are serialised.
        /// </summary>
        private static readonly object TrajectoryLogLock = new object();

        /// <summary>
        /// 清除导航图上的浏览轨迹
        /// </summary>
        public void ClearTrace()
        {
            // Resets the remembered centre used by the unchanged-centre check in
            // UpdateNavigationTrack.
            ChangePreviewImageColor();
            _lastCenter = new Mapsui.Geometries.Point();
        }

        /// <summary>
        /// 导航图上点击位置（导航图像素坐标）对应的切片位置
        /// </summary>
        public void NavigateTo(System.Windows.Point point)
        {
            // Converts a navigation-map pixel to a world point, the reverse of
            // UpdateNavigationRect. With the numbers from that example, a click at (50,20) gives
            // (500,800).
            if (BoundingBox == null || !NavigationMapWidth.HasValue || !NavigationMapHeight.HasValue || NavigationMapWidth <= 0 || NavigationMapHeight <= 0)
            {
                return;
            }

            double x = BoundingBox.TopLeft.X + point.X / NavigationMapWidth.Value * BoundingBox.Width;
            double y = BoundingBox.TopLeft.Y - point.Y / NavigationMapHeight.Value * BoundingBox.Height;
            NavigateTo(new Mapsui.Geometries.Point(x, y));
        }

        /// <summary>
        /// 以当前分辨率将视野中心移到世界坐标 point
        /// </summary>
        public void NavigateTo(Mapsui.Geometries.Point point)
        {
            // Centres on the point immediately, keeping the current resolution. With sync on, the
            // same move is sent to the other maps.
            if (MapControl == null)
            {
                return;
            }

            var resolution = MapControl.Viewport.Resolution;
            MapControl.Navigator.NavigateTo(point, resolution, 0);
            if (MainModel != null && MainModel.SyncMap)
            {
                MainModel.NavigateTo(MapControl, point, resolution);
            }
        }

        #endregion

        #region 缩放：适应窗口、指定倍数、1:1

        /// <summary>
        /// 整张切片适应窗口
        /// </summary>
        public void Fit()
        {
            if (MapControl == null || BoundingBox == null)
            {
                return;
            }

            // Fits the whole slide. The resolution passed to the synced maps is read after this
            // call.
            MapControl.Navigator.NavigateTo(BoundingBox);
            if (MainModel != null && MainModel.SyncMap)
            {
                MainModel.NavigateTo(MapControl, BoundingBox.Centroid, MapControl.Viewport.Resolution);
            }
            RefreshScaleBarValue();
        }

        /// <summary>
        /// 缩放到指定倍数（1、2、4、10、20、40…）
        /// </summary>
        public void ZoomTo(int level)
        {
            // Ignores non-positive levels and a not-yet-computed 1x resolution. Levels 1, 2, 4,
            // 10, 20 and 40 use their cached resolutions; any other level divides the 1x
            // resolution, so level 5 gives scale 5. The scale is then limited before zooming.
            if (MapControl == null || _x1Resolution <= 0 || level <= 0)
            {
                return;
            }

            double resolution = level switch
            {
                1 => _x1Resolution,
                2 => _x2Resolution,
                4 => _x4Resolution,
                10 => _x10Resolution,
                20 => _x20Resolution,
                40 => _x40Resolution,
                _ => _x1Resolution / level
            };
            ZoomToResolution(GetLimitedResolutionForScale(_x1Resolution / resolution));
        }

        /// <summary>
        /// 1:1 显示：一个屏幕像素对应切片第 0 层的一个像素
        /// </summary>
        public void ZoomTo1V1()
        {
            if (MapControl == null || SlideSource == null)
            {
                return;
            }

            // Level 0 of the tile schema is the full-resolution level, so its units per pixel give
            // one slide pixel per screen pixel.
            ZoomToResolution(SlideSource.Schema.Resolutions[0].UnitsPerPixel);
        }

        private void ZoomToResolution(double resolution)
        {
            // The scale is computed before zooming because it is relative to the old resolution.
            // Example: going from 4 to 1 passes 0.25 to the synced maps. The zoom itself is
            // immediate.
            double scale = resolution / MapControl.Viewport.Resolution;
            MapControl.Navigator.ZoomTo(resolution, 0);
            if (MainModel != null && MainModel.SyncMap)
            {
                MainModel.Zoom(MapControl, scale);
            }
            RefreshScaleBarValue();
        }

        #endregion
    }
}
