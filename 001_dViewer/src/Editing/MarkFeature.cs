/*
 * Shared base for every drawable mark. It owns the vector style, the label feature with its text
 * box, the handle set (ControlledPoints) and a weak link to the page view model. NewFeature picks
 * the subclass for an edit mode, then gives it the model, a name, a unique index and the last
 * chosen colour. CreateAuxiliaryDisplay wires up a finished or parsed mark in a fixed order: model
 * link, label, handles, then text. Geometry edits write coordinates into existing Point objects,
 * so styles, label and handles that hold those objects follow without being rebuilt.
 */
using CommunityToolkit.Mvvm.Messaging;
using d_Viewer.ExtensionMethods;
using Mapsui.Geometries;
using Mapsui.Layers;
using Mapsui.Providers;
using Mapsui.Styles;
using System;
using System.Linq;
using System.Windows;
using Point = Mapsui.Geometries.Point;

namespace d_Viewer.Editing
{
    /// <summary>
    /// 标记要素抽象类
    /// </summary>
    public abstract class MarkFeature : Feature, System.ComponentModel.INotifyPropertyChanged
    {
        #region 全局变量

        /// <summary>
        /// Static, so the colour picked for one mark becomes the starting colour of every later
        /// mark created through NewFeature.
        /// </summary>
        public static System.Windows.Media.Color? _lastTimeSelectedColor;

        #endregion

        #region 抽象方法

        public abstract void CreateControlledFeatures(WritableLayer layer);

        public abstract void UpdateText();

        public abstract void Drawing(Point point);

        public abstract void Changing(Point moveVector);

        public abstract void CreateNewName();

        #endregion

        #region 公共字段

        /// <summary>
        /// Created by the subclass's CreateControlledFeatures. Moving, Changing and most UpdateText
        /// overrides read it, so it must exist before they run.
        /// </summary>
        public ControlledPoints ControlledPoints;
        public Feature LabelFeature;

        /// <summary>
        /// The label feature's geometry is this very object. UpdateText moves the label by changing
        /// its X and Y.
        /// </summary>
        protected Point _labelPoint;
        public LabelStyle _labelStyle;

        #endregion

        #region 属性

        private string _name = string.Empty;
        public string Name
        {
            get { return _name; }
            set
            {
                // Null or empty names are rejected with an exception, before the change is stored
                // or announced.
                if (string.IsNullOrEmpty(value))
                {
                    throw new ArgumentException();
                }
                _name = value;
                OnPropertyChanged(nameof(Name));
            }
        }

        private int _typeSubIndex; //子类型排序编号                
        /// <summary>
        /// 代表在同一形状类型中顺序的序号,eg:Line1、Line2、Line3...
        /// </summary>
        public int TypeSubIndex
        {
            get { return _typeSubIndex; }
            set
            {
                _typeSubIndex = value;
                OnPropertyChanged(nameof(TypeSubIndex));
            }
        }

        private int _index; //用于唯一标识
        /// <summary>
        /// 作为唯一标识符,递增
        /// </summary>
        public int Index
        {
            get { return _index; }
            set
            {
                _index = value;
                OnPropertyChanged(nameof(Index));
            }
        }

        private string _description = string.Empty;
        public string Description
        {
            get { return _description; }
            set
            {
                _description = value;
                OnPropertyChanged(nameof(Description));
            }
        }

        /// <summary>
        /// 标线宽度
        /// </summary>
        public double LineWidth
        {
            get
            {
                // Line-type marks keep their width on the Line pen; every other mark uses the
                // Outline pen. Both rely on the VectorStyle the constructor adds first.
                if (this is LineFeature || this is ArrowLineFeature || this is CurveFeature)
                {
                    return ((VectorStyle)Styles.First()).Line.Width;
                }
                else
                {
                    return ((VectorStyle)Styles.First()).Outline.Width;
                }
            }
            set
            {
                if (this is LineFeature || this is ArrowLineFeature || this is CurveFeature)
                {
                    ((VectorStyle)Styles.First()).Line.Width = value;
                }
                else
                {
                    ((VectorStyle)Styles.First()).Outline.Width = value;
                }
            }
        }

        /// <summary>
        /// 标记颜色
        /// </summary>
        public System.Windows.Media.Color MarkColor
        {
            get
            {
                // Colour is read from the Line pen only, because the setter keeps Line and Outline
                // equal. Its channels are narrowed to bytes for WPF.
                var vector = (VectorStyle)Styles.ToList()[0];
                return System.Windows.Media.Color.FromArgb((byte)vector.Line.Color.A, (byte)vector.Line.Color.R, (byte)vector.Line.Color.G, (byte)vector.Line.Color.B);
            }
            set
            {
                var color = Mapsui.Styles.Color.FromArgb(value.A, value.R, value.G, value.B);//Mapsui颜色
                var vector = (VectorStyle)Styles.ToList()[0];
                vector.Line.Color = color;//直线颜色
                vector.Outline.Color = color;//图线颜色
                // OneVerticeFeature adds its SymbolStyle as the second style, so index 1 is the
                // symbol for that type only.
                if (this is OneVerticeFeature)
                {
                    ((SymbolStyle)Styles.ToList()[1]).Fill.Color = color;//符号颜色
                }

                // Drops the cached rendering so the new colour shows, then tells the layer to
                // redraw if the view model still exists.
                RenderedGeometry.Clear();//更新矢量对象显示

                if (_mapPageViewModel != null && _mapPageViewModel.TryGetTarget(out var model))
                {
                    model?.EditLayer?.DataHasChanged();//更新图层
                }
            }
        }

        private bool _displayMeasureInfor = true;
        /// <summary>
        /// 显示测量信息
        /// </summary>
        public bool DisplayMeasureInfor
        {
            get { return _displayMeasureInfor; }
            set
            {
                _displayMeasureInfor = value;
                OnPropertyChanged(nameof(DisplayMeasureInfor));
            }
        }

        private bool _displayRemarks = true;
        public bool DisplayRemarks
        {
            get { return _displayRemarks; }
            set
            {
                _displayRemarks = value;
                OnPropertyChanged(nameof(DisplayRemarks));
            }
        }

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new(name));
        }

        #endregion

        public MarkFeature()
        {
            // This VectorStyle is always the first style. LineWidth and MarkColor read it by
            // position.
            Styles.Add(new VectorStyle
            {
                Line = new Pen(Mapsui.Styles.Color.Blue, 2) { PenStyle = PenStyle.Solid },//线
                Outline = new Pen(Mapsui.Styles.Color.Blue, 2) { PenStyle = PenStyle.Solid },//图线
                Fill = null  //填充
            });
        }

        public static int CurMaxIndex = 0;
        /// <summary>
        /// 创建标记实例
        /// </summary>
        /// <param name="editMode"></param>
        /// <param name="worldPosition"></param>
        /// <returns></returns>
        public static MarkFeature NewFeature(EditMode editMode, Point worldPosition, MapPageViewModel model)
        {
            MarkFeature markFeature = null;
            // An edit mode not listed here leaves markFeature null, and NewFeature returns null.
            if (editMode == EditMode.DrawingPoint)
            {
                markFeature = new OneVerticeFeature(worldPosition);
            }
            else if (editMode == EditMode.DrawingLine)
            {
                markFeature = new LineFeature(worldPosition);
            }
            else if (editMode == EditMode.DrawingArrowLine)
            {
                markFeature = new ArrowLineFeature(worldPosition);
            }
            else if (editMode == EditMode.DrawingRectangle)
            {
                markFeature = new RectangleFeature(worldPosition);
            }
            else if (editMode == EditMode.DrawingCircle)
            {
                markFeature = new CircleFeature(worldPosition);
            }
            else if (editMode == EditMode.DrawingEllipse)
            {
                markFeature = new EllipseFeature(worldPosition);
            }
            else if (editMode == EditMode.DrawingCurve)
            {
                markFeature = new CurveFeature(worldPosition);
            }
            else if (editMode == EditMode.DrawingClosedCurve)
            {
                markFeature = new ClosedCurveFeature(worldPosition);
            }

            if (markFeature != null)
            {
                // The model link must come first, because CreateNewName reaches the model's
                // counters through it.
                markFeature.SetMapPageViewModel(model);
                markFeature.CreateNewName();
                markFeature.Index = model.GetNextMarkIndex();
                // Applied only after a colour has been picked once; until then the blue default
                // from the constructor stays.
                if (_lastTimeSelectedColor != null)
                {
                    var color = (System.Windows.Media.Color)_lastTimeSelectedColor;//将颜色设置为上一次选定的颜色
                    markFeature.MarkColor = color;
                }
            }
            return markFeature;
        }

        /// <summary>
        /// Weak, so marks do not keep the page view model alive. Each use checks TryGetTarget and
        /// skips its work if the model is gone.
        /// </summary>
        protected WeakReference<MapPageViewModel> _mapPageViewModel;
        protected void SetMapPageViewModel(MapPageViewModel markManager)
        {
            _mapPageViewModel = new WeakReference<MapPageViewModel>(markManager);
        }

        /// <summary>
        /// 设置控制点可见
        /// </summary>
        /// <param name="visible"></param>
        public void SetControlledFeatureVisible(bool visible)
        {
            ControlledPoints?.SetVisible(visible);
        }

        public void CreateLabelFeature()
        {
            // A fresh point each time, so calling this again replaces both the label feature and
            // its style.
            _labelPoint = new Point();
            LabelFeature = new Feature() { Geometry = _labelPoint };
            _labelStyle = new LabelStyle()
            {
                Font = new Font() { FontFamily = "Verdana", Size = GetLabelFontSize(), Bold = true },
                BackColor = new Brush(Mapsui.Styles.Color.FromArgb(176, 24, 24, 24)),
                ForeColor = Mapsui.Styles.Color.White,
                BorderColor = Mapsui.Styles.Color.FromArgb(196, 188, 193, 206),
                BorderThickness = 1,
                VerticalAlignment = LabelStyle.VerticalAlignmentEnum.Bottom,
                HorizontalAlignment = LabelStyle.HorizontalAlignmentEnum.Left,
                CornerRounding = 8
            };
            // Sets the same colours, border and rounding as the initializer above, and forces
            // bold.
            ApplyReadableLabelStyle(_labelStyle);
            LabelFeature.Styles.Add(_labelStyle);
        }

        /// <summary>
        /// 从文本初始化辅助显示
        /// </summary>
        public void CreateAuxiliaryDisplay(MapPageViewModel model)
        {
            if (this is ClosedCurveFeature cc)
            {
                // Appends a copy of the first vertex so the parsed closed curve ends where it
                // starts.
                cc.LineString.Vertices.Add(cc.LineString.Vertices[0].Clone());//闭合线首首相连
            }
            // The order of these steps is required. The label's font size needs the model link.
            // UpdateText needs the label point and style and, in most subclasses, the handles.
            SetMapPageViewModel(model);
            CreateLabelFeature();
            model?.EditLayer?.Add(LabelFeature);
            CreateControlledFeatures(model.ControlledPointLayer);
            UpdateText();
            // Clears the label's cached rendering so it is redrawn with the new text.
            LabelFeature?.RenderedGeometry.Clear();
            model.EditLayer.DataHasChanged();
            model.ControlledPointLayer.DataHasChanged();
        }

        /// <summary>
        /// 设置点的坐标
        /// </summary>
        /// <param name="target"></param>
        /// <param name="position"></param>
        public static void SetPointXY(Point target, Point position)
        {
            // Copies coordinates into the existing object instead of swapping references. Label,
            // handles and geometry that share the object move with it.
            target.X = position.X;
            target.Y = position.Y;
        }

        /// <summary>
        /// 移动
        /// </summary>
        /// <param name="moveVector"></param>
        public void Moving(Point moveVector)
        {
            // Translates geometry, corner handles and move handle by the same vector, so the shape
            // keeps its size. Example: vector (5, −3) shifts each point by 5 in X and −3 in Y.
            foreach (var point in Geometry.MainVertices())
            {
                SetPointXY(point, point + moveVector);
            }
            foreach (var point in ControlledPoints.BoundaryPoints)
            {
                SetPointXY(point, point + moveVector);
            }
            SetPointXY(ControlledPoints.MovePoint, ControlledPoints.MovePoint + moveVector);
            // Refreshes the label of the mark the handle set belongs to, which is this mark.
            ControlledPoints.MarkFeature.UpdateText();
        }

        #region 接口

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        #endregion

        private double GetLabelFontSize()
        {
            if (_mapPageViewModel != null && _mapPageViewModel.TryGetTarget(out var model) && model.MainModel != null)
            {
                // Keeps the label between 9 and 72: a UI size of 100 gives 72. Without a live
                // model or main model, the size is 12.5.
                return Math.Clamp(model.MainModel.UiFontSize, 9, 72);
            }
            return 12.5;
        }

        public void SyncLabelFontFromUiSize(double uiFontSize)
        {
            // Does nothing before CreateLabelFeature has run.
            if (_labelStyle?.Font == null)
            {
                return;
            }

            // Uses the same 9–72 clamp as GetLabelFontSize, so synced and new labels agree.
            _labelStyle.Font.Size = Math.Clamp(uiFontSize, 9, 72);
            ApplyReadableLabelStyle(_labelStyle);
            LabelFeature?.RenderedGeometry.Clear();

            if (_mapPageViewModel != null && _mapPageViewModel.TryGetTarget(out var model))
            {
                model?.EditLayer?.DataHasChanged();
            }
        }

        private static void ApplyReadableLabelStyle(LabelStyle labelStyle)
        {
            labelStyle.Font.Bold = true;
            labelStyle.BackColor = new Brush(Mapsui.Styles.Color.FromArgb(176, 24, 24, 24));
            labelStyle.ForeColor = Mapsui.Styles.Color.White;
            labelStyle.BorderColor = Mapsui.Styles.Color.FromArgb(196, 188, 193, 206);
            labelStyle.BorderThickness = 1;
            labelStyle.CornerRounding = 8;
        }
    }
}
