/*
 * Models an open free-hand curve, held as a line string inside a frame of four vertices. During
 * drawing, Drawing appends each pointer position and snaps the four frame vertices to the curve's
 * bounding box. UpdateText then recomputes the length and rebuilds the label. CreateFromText
 * follows the same steps for a curve loaded from WKT, then adds the feature to the edit layer
 * before creating its auxiliary display.
 */
using Mapsui.Geometries;
using Application = System.Windows.Application;

namespace d_Viewer.Editing;

/// <summary>
/// 自由曲线
/// </summary>
internal class CurveFeature : FourVerticesFeature
{
    #region 属性
    private double _length;
    #endregion
    #region 构造函数
    /// <summary>
    /// 线条
    /// </summary>
    public LineString LineString
    {
        get
        {
            // The cast throws if Geometry has been replaced with anything other than a LineString.
            return (LineString)Geometry;
        }
        set
        {
            Geometry = value;
        }
    }
    public double Length
    {
        get
        {
            return _length;
        }
        set
        {
            if (_length != value)
            {
                _length = value;
                OnPropertyChanged("Length");
            }
        }
    }

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="worldPosition">世界坐标</param>
    public CurveFeature(Point worldPosition)
        : base(worldPosition)
    {
        // 初始化几何图形
        var line = new List<Point>
        {
            Vertice0.Clone()
        };
        // The curve starts with a single vertex that is a copy of Vertice0, so later moves of that
        // frame vertex do not drag the curve's first point.
        LineString = new LineString(line);
    }
    #endregion
    public static CurveFeature CreateFromText(string wkt, MapPageViewModel model)
    {
        var linestring = (LineString)Mapsui.Geometries.Geometry.GeomFromText(wkt);

        CurveFeature freecurvefeature = new CurveFeature(linestring.Vertices[0]);
        freecurvefeature.Geometry = linestring;
        freecurvefeature.Vertice0 = linestring.BoundingBox.TopLeft;
        freecurvefeature.Vertice1 = linestring.BoundingBox.TopRight;
        freecurvefeature.Vertice2 = linestring.BoundingBox.BottomRight;
        freecurvefeature.Vertice3 = linestring.BoundingBox.BottomLeft;

        freecurvefeature.RenderedGeometry?.Clear();

        model.EditLayer.Add(freecurvefeature);
        freecurvefeature.CreateAuxiliaryDisplay(model);
        return freecurvefeature;
    }

    public override void UpdateText()
    {
        // The label is offset by +20 in X and -20 in Y from the move point, in map coordinates.
        _labelPoint.X = ControlledPoints.MovePoint.X + 20;
        _labelPoint.Y = ControlledPoints.MovePoint.Y - 20;
        Length = LineString.Length;
        var labelText = string.Empty;
        if (DisplayMeasureInfor)
        {
            labelText +=
                $"{Application.Current.FindResource("Length")} {Length:F3} μm";
        }
        if (DisplayRemarks && !string.IsNullOrEmpty(Description))
        {
            labelText += "\n " + Description;
        }
        _labelStyle.Text = labelText;
    }

    /// <summary>
    /// 拖动控制点进行绘制。
    /// </summary>
    /// <param name="point"></param>
    public override void Drawing(Point point)
    {
        // 外部边界，如果不clone，新旧点坐标是共用的。
        var ptlast = point.Clone();
        // Each call adds exactly one vertex, so a drag of n steps produces n extra points on the
        // curve.
        LineString.Vertices.Add(ptlast);

        // The box is recomputed from all vertices on each call. For example, points (0,0) and
        // (4,3) give a box spanning x 0 to 4 and y 0 to 3, and its corners become the four frame
        // vertices.
        var b = LineString.BoundingBox;
        // 校正4个操控点；
        MarkFeature.SetPointXY(Vertice0, b.TopLeft);
        MarkFeature.SetPointXY(Vertice1, b.TopRight);
        MarkFeature.SetPointXY(Vertice2, b.BottomRight);
        MarkFeature.SetPointXY(Vertice3, b.BottomLeft);
    }

    public override void CreateNewName()
    {
        if (_mapPageViewModel != null && _mapPageViewModel.TryGetTarget(out var mapPageViewModel))
        {
            // The counter is post-incremented: at 3, this curve gets index 3 and the counter moves
            // to 4. If the view model reference is null or already collected, the name is left
            // unchanged.
            TypeSubIndex = mapPageViewModel.CurMaxCurveIndex++;
            Name = (string)$"{Application.Current.FindResource("Curve")} {TypeSubIndex}";
        }
    }
}
