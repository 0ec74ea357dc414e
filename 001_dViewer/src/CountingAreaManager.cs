/*
 * Manages counting areas drawn on a Mapsui map and the cell marks placed inside them. It keeps
 * three things in step: the CountingAreas collection, the features in AreaLayer and CellMarkLayer,
 * and a per-slide XML file. LoadMarks reads that file and records the slide path that SaveMarks
 * later writes back to. Drawing is driven by the mouse handlers: a click in an edit mode starts an
 * area, MouseMove reshapes it, and the next left press finishes it. Once an area is selected,
 * later presses add marks inside it. Finished areas, new marks, undo, redo and deletion are each
 * saved at once, and TotalMarkCount and TotalArea are kept as running totals.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mapsui.Geometries;
using Mapsui.Layers;
using Mapsui.Providers;
using Mapsui.Styles;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Xml;
using Point = Mapsui.Geometries.Point;
using WindowsPointExtensions = Mapsui.UI.Wpf.WindowsPointExtensions;

namespace d_Viewer
{
    public partial class CountingAreaManager : ObservableObject
    {
        public readonly WritableLayer AreaLayer;
        public readonly WritableLayer CellMarkLayer;
        private readonly Mapsui.UI.Wpf.MapControl MapControl;
        public ObservableCollection<CountingArea> CountingAreas { get; } = new ObservableCollection<CountingArea>();
        /// <summary>
        /// EditMode.None means no area is being drawn; DrawArea sets a mode, and finishing an area
        /// resets it to None.
        /// </summary>
        public EditMode EditMode { get; set; }

        /// <summary>
        /// Switching the mark type edits the one SymbolStyle shared by the whole CellMarkLayer, so
        /// every existing mark changes look, not just new ones; a value without a case keeps the
        /// previous outline and fill.
        /// </summary>
        public CellMarkType CellMarkType
        {
            get => _cellMarkType;
            set
            {
                _cellMarkType = value;
                // The layer's Style must be a SymbolStyle, or this cast throws.
                var symbolStyle = (SymbolStyle)CellMarkLayer.Style;
                switch (value)
                {
                    case CellMarkType.RedOutlineCircle:
                        symbolStyle.Outline = new Pen { Color = Color.Red, Width = 3 };
                        symbolStyle.Fill = null;
                        break;

                    case CellMarkType.GreenCircle:
                        symbolStyle.Outline = null;
                        symbolStyle.Fill = new Brush { Color = Color.Green };
                        break;

                    case CellMarkType.BlueOutlineCircle:
                        symbolStyle.Outline = new Pen { Color = Color.Blue, Width = 3 };
                        symbolStyle.Fill = null;
                        break;

                    case CellMarkType.BlueCircle:
                        symbolStyle.Outline = null;
                        symbolStyle.Fill = new Brush { Color = Color.Blue };
                        break;
                }
                // Clearing each cached RenderedGeometry makes the marks redraw with the new style
                // once DataHasChanged triggers a refresh.
                foreach (IFeature feature in CellMarkLayer.GetFeatures())
                {
                    feature.RenderedGeometry.Clear();
                }
                CellMarkLayer.DataHasChanged();
            }
        }

        /// <summary>
        /// Screen position of the last left press; IsClick compares it with the release position to
        /// tell a click from a drag.
        /// </summary>
        private Point _mouseDownScreenPosition;
        /// <summary>
        /// The area being drawn: set by the release that starts it, reshaped by MouseMove and
        /// cleared by the next left press, which finishes it.
        /// </summary>
        private CountingArea _drawingArea;

        /// <summary>
        /// The [ObservableProperty] fields generate public CurArea, CurAreaIndex, TotalArea,
        /// MarkCell and TotalMarkCount properties with change notification.
        /// </summary>
        [ObservableProperty]
        private CountingArea _curArea;

        /// <summary>
        /// -1 means nothing is selected, matching what IndexOf returns for null in SetCurArea.
        /// </summary>
        [ObservableProperty]
        private int _curAreaIndex = -1;

        [ObservableProperty]
        private double _totalArea;

        [ObservableProperty]
        private bool _markCell = true;

        [ObservableProperty]
        private int _totalMarkCount;

        private CellMarkType _cellMarkType;
        /// <summary>
        /// Slide path remembered by LoadMarks; SaveMarks derives the marks file path from it.
        /// </summary>
        private string _slideFile;

        public CountingAreaManager(WritableLayer areaLayer, WritableLayer cellMarkLayer, Mapsui.UI.Wpf.MapControl mainMap)
        {
            AreaLayer = areaLayer;
            CellMarkLayer = cellMarkLayer;
            MapControl = mainMap;
        }

        /// <summary>
        /// The parameter shares the property's name, so "this." is required to assign the property
        /// rather than the parameter itself.
        /// </summary>
        [RelayCommand]
        private void DrawArea(EditMode EditMode)
        {
            this.EditMode = EditMode;
        }

        [RelayCommand]
        private void Undo()
        {
            UndoLastMark();
        }
        [RelayCommand]
        private void Redo()
        {
            RedoLastMark();
        }

        public void LoadMarks(string fileName)
        {
            // Stored before the existence check, so a slide with no marks file still gets one on
            // its first save.
            _slideFile = fileName;
            // The marks file sits in a marks subfolder beside the slide and is named after the
            // slide file: for slides\a.dcm it is slides\marks\a.dcm.cells.xml.
            var marksFileName = Path.GetDirectoryName(fileName) + "\\marks" + "\\" + Path.GetFileName(fileName) + ".cells.xml";
            if (!File.Exists(marksFileName))
            {
                return;
            }

            try
            {
                var doc = new XmlDocument();
                doc.Load(marksFileName);
                if (doc.DocumentElement == null)
                {
                    return;
                }
                // Only children named Rect, Ellipse or ClosedCurve become areas; any other element
                // is skipped along with its marks. Loaded areas are appended to the current
                // collections, which are not cleared here.
                foreach (XmlNode node in doc.DocumentElement.ChildNodes)
                {
                    CountingArea newCountingArea = null;
                    if (node.Name == "Rect")
                    {
                        newCountingArea = RectCountArea.CreateFromText(node.InnerText);
                    }
                    else if (node.Name == "Ellipse")
                    {
                        newCountingArea = EllipseCountArea.CreateFromText(node.InnerText);
                    }
                    else if (node.Name == "ClosedCurve")
                    {
                        newCountingArea = ClosedCurveCountArea.CreateFromText(node.InnerText);
                    }
                    if (newCountingArea != null)
                    {
                        foreach (XmlNode childNode in node.ChildNodes)
                        {
                            if (childNode.Name == "Mark")
                            {
                                // Each Mark holds point WKT; a geometry of any other type makes
                                // this cast throw, and the catch below reports it.
                                var newMark = new CellMark
                                {
                                    Geometry = (Point)Geometry.GeomFromText(childNode.InnerText),
                                };
                                newCountingArea.CellMarks.Add(newMark);
                                CellMarkLayer.Add(newMark);
                                TotalMarkCount++;
                            }
                        }
                        CountingAreas.Add(newCountingArea);
                        AreaLayer.Add(newCountingArea);
                    }
                }

                // A fresh load leaves no area selected.
                SetCurArea(null);

                AreaLayer.DataHasChanged();
                CellMarkLayer.DataHasChanged();
                UpdateTotalArea();
            }
            catch (Exception ex)
            {
                // Any failure, from XML parsing to area parsing, is reported in a message box.
                // Areas and marks added before the failure stay in the collections and layers.
                ShowLoadError(marksFileName + "\n" + ex.Message);
            }

            // the WPF types stay in this local function, so LoadMarks itself also runs without WPF (as in the tests)
            static void ShowLoadError(string message) => HandyMessageBox.Show(Application.Current.MainWindow, message,
                (string)Application.Current.FindResource("Error"), MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
        }

        /// <summary>
        /// Writes the same format that LoadMarks reads: one element per area carrying its geometry
        /// as WKT, with a Mark child for each cell mark.
        /// </summary>
        private void SaveMarks()
        {
            var doc = new XmlDocument();
            var rootElement = doc.CreateElement("CellMarks");
            doc.AppendChild(rootElement);

            foreach (var area in CountingAreas)
            {
                XmlElement subElement;

                if (area is RectCountArea)
                {
                    subElement = doc.CreateElement("Rect");
                }
                else if (area is EllipseCountArea)
                {
                    subElement = doc.CreateElement("Ellipse");
                }
                else
                {
                    // Any area that is neither a RectCountArea nor an EllipseCountArea is written
                    // as ClosedCurve.
                    subElement = doc.CreateElement("ClosedCurve");
                }
                subElement.InnerText = area.Geometry.AsText();

                foreach (CellMark mark in area.CellMarks)
                {
                    var markElement = doc.CreateElement("Mark");
                    markElement.InnerText = mark.Geometry.AsText();
                    subElement.AppendChild(markElement);
                }
                rootElement.AppendChild(subElement);
            }

            // CreateDirectory does nothing if the marks folder already exists, and Save overwrites
            // the previous file.
            Directory.CreateDirectory(Path.GetDirectoryName(_slideFile) + "\\marks");
            doc.Save(Path.GetDirectoryName(_slideFile) + "\\marks" + "\\" + Path.GetFileName(_slideFile) + ".cells.xml");
        }

        private void UpdateTotalArea()
        {
            double totalArea = 0;
            foreach (CountingArea area in CountingAreas)
            {
                totalArea += area.Area;
            }
            TotalArea = totalArea;
        }

        private void MapControl_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (EditMode == EditMode.None)
            {
                return;
            }
            var screenPosition = MouseScreenPosition(e);
            if (IsClick(screenPosition, _mouseDownScreenPosition))
            {
                _drawingArea = CountingArea.NewCountingArea(EditMode, MapControl.Viewport.ScreenToWorld(screenPosition), this);
                if (_drawingArea != null)
                {
                    CountingAreas.Add(_drawingArea);
                    AreaLayer.Add(_drawingArea);
                    AreaLayer.DataHasChanged();
                }
            }
        }

        /// <summary>
        /// Selects one area, or none for null. It updates CurArea and its index, sets IsSelected on
        /// that area only and clears it on the rest, then redraws the area layer.
        /// </summary>
        private void SetCurArea(CountingArea curArea)
        {
            CurArea = curArea;
            CurAreaIndex = CountingAreas.IndexOf(curArea);
            foreach (CountingArea area in CountingAreas)
            {
                area.IsSelected = ReferenceEquals(area, curArea);
            }
            AreaLayer.DataHasChanged();
        }

        /// <summary>
        /// A release within 4 screen pixels of the press counts as a click; a longer move is a drag
        /// and starts nothing. If either position is missing, for example because no press has been
        /// recorded, it is never a click.
        /// </summary>
        private static bool IsClick(Point screenPosition, Point mouseDownScreenPosition)
        {
            if (mouseDownScreenPosition == null || screenPosition == null)
            {
                return false;
            }
            return mouseDownScreenPosition.Distance(screenPosition) < 4;
        }

        /// <summary>
        /// Converts the WPF position, taken relative to the map control, into a Mapsui point.
        /// </summary>
        private Point MouseScreenPosition(MouseEventArgs e)
        {
            return WindowsPointExtensions.ToMapsui(e.GetPosition(MapControl));
        }

        /// <summary>
        /// Moves the selection by i with wrap-around, then centres the map on the new area. With 3
        /// areas, from index 2, i = 1 gives 3 % 3 = 0. From index 0, i = -1 gives -1, which wraps
        /// to 2. With nothing selected (-1), i = 1 selects index 0 and i = -1 selects the last
        /// area.
        /// </summary>
        public void NextArea(int i)
        {
            if (CountingAreas.Count == 0)
            {
                return;
            }
            int index = CurAreaIndex + i;

            if (i > 0)
            {
                index %= CountingAreas.Count;
            }
            else if (index <= -1)
            {
                index = CountingAreas.Count - 1;
            }

            // i = 0 with nothing selected leaves index at -1, which this range check ignores.
            if ((index >= 0) && (index < CountingAreas.Count))
            {
                SetCurArea(CountingAreas[index]);
                if (CurArea != null)
                {
                    // Centres on the centroid of the area's bounding box.
                    MapControl.Navigator.CenterOn(CurArea.Geometry.BoundingBox.Centroid, 200);
                }
            }
        }
        public void DeleteCurArea()
        {
            // Nothing happens unless an area is selected and the user confirms with OK. The
            // message and caption come from application resources, and a missing caption becomes
            // an empty string.
            if (CurArea != null &&
                HandyMessageBox.Show(Application.Current.MainWindow,
                (string)Application.Current.FindResource("AYSDCA")+"?",
                (string)Application.Current.FindResource("DR") ?? "",
                MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.OK) == MessageBoxResult.OK)
            {
                AreaLayer.TryRemove(CurArea);
                CountingAreas.Remove(CurArea);
                // Each mark of the removed area leaves the mark layer and the running total, so
                // TotalMarkCount keeps matching the marks still shown.
                foreach (CellMark mark in CurArea.CellMarks)
                {
                    CellMarkLayer.TryRemove(mark);
                    TotalMarkCount--;
                }
                SetCurArea(null);
                UpdateTotalArea();
                SaveMarks();
            }
        }

        public void Deselect()
        {
            SetCurArea(null);
        }

        /// <summary>
        /// The counter and file change only when DeleteLastMark reports that a mark was removed, so
        /// undoing with no marks left changes nothing.
        /// </summary>
        public void UndoLastMark()
        {
            if (CurArea != null)
            {
                if (CurArea.DeleteLastMark(CellMarkLayer))
                {
                    TotalMarkCount--;
                    SaveMarks();
                }
            }
        }

        /// <summary>
        /// Mirrors UndoLastMark: the count rises and the file is saved only when RestoreLastMark
        /// reports success.
        /// </summary>
        public void RedoLastMark()
        {
            if (CurArea != null)
            {
                if (CurArea.RestoreLastMark(CellMarkLayer))
                {
                    TotalMarkCount++;
                    SaveMarks();
                }
            }
        }

        /// <summary>
        /// Stores the press position for the click test. It then either finishes the area being
        /// drawn or, when marking is on and an area is selected, places a cell mark at the pressed
        /// point.
        /// </summary>
        public void LeftButtonDown(Mapsui.UI.Wpf.MapControl mainMap, MouseButtonEventArgs e)
        {
            _mouseDownScreenPosition = MouseScreenPosition(e);
            if (_drawingArea != null)
            {
                if (_drawingArea is ClosedCurveCountArea polygon)
                {
                    // A closed curve is closed by appending a copy of its first vertex, so the
                    // ring ends where it began.
                    polygon.LinearRing.Vertices.Add(polygon.LinearRing.Vertices[0].Clone());
                }
                SetCurArea(_drawingArea);
                UpdateTotalArea();
                _drawingArea = null;
                // With EditMode reset, later presses mark cells instead of starting another area.
                // The return keeps this press from also placing a mark.
                EditMode = EditMode.None;
                SaveMarks();
                return;
            }
            else if (MarkCell && CurArea != null)//标注细胞
            {
                //限制在选择区域内
                var worldPosition = MapControl.Viewport.ScreenToWorld(_mouseDownScreenPosition);
                // Presses outside the selected area are ignored, so marks always fall inside their
                // own area.
                if (CurArea.Contains(worldPosition))
                {
                    var newMark = new CellMark() { Geometry = worldPosition };
                    CellMarkLayer.Add(newMark);
                    CurArea.CellMarks.Add(newMark);
                    CurArea.DeleteCache.Clear();
                    TotalMarkCount++;
                    SaveMarks();
                }
            }
        }

        /// <summary>
        /// While an area is being drawn, each mouse move passes the world position to Drawing and
        /// drops the cached RenderedGeometry so the changed shape is redrawn.
        /// </summary>
        public void MouseMove(Mapsui.UI.Wpf.MapControl mainMap, MouseEventArgs e)
        {
            if (EditMode != EditMode.None && _drawingArea != null)
            {
                var worldPosition = MapControl.GetMapInfo(MouseScreenPosition(e)).WorldPosition;
                _drawingArea.Drawing(worldPosition);
                _drawingArea.RenderedGeometry?.Clear();
                AreaLayer.DataHasChanged();
            }
        }

        /// <summary>
        /// A click, not a drag, in an edit mode starts a new area at the release point; if
        /// NewCountingArea returns null, nothing is added. The new area is shown at once but is
        /// saved only when the next press finishes it.
        /// </summary>
        public void MouseLeftButtonUp(Mapsui.UI.Wpf.MapControl mainMap, MouseButtonEventArgs e)
        {
            if (EditMode != EditMode.None)
            {
                var screenPosition = MouseScreenPosition(e);
                if (IsClick(screenPosition, _mouseDownScreenPosition))
                {
                    var worldPosition = MapControl.Viewport.ScreenToWorld(screenPosition);
                    _drawingArea = CountingArea.NewCountingArea(EditMode, worldPosition, this);

                    if (_drawingArea != null)
                    {
                        CountingAreas.Add(_drawingArea);
                        AreaLayer.Add(_drawingArea);
                        AreaLayer.DataHasChanged();
                    }
                }
            }
        }
    }
}
