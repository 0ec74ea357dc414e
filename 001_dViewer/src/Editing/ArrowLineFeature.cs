/*
 * Represents an arrow as a multi-line geometry with three parts. Index 0 is the shaft from
 * Vertice0 to Vertice1, and indices 1 and 2 are the two barbs. Drawing and Changing move one end
 * of the shaft, then call UpdateArrow to rebuild both barbs from the current vertices. UpdateText
 * measures the shaft and builds the label. CreateFromText restores a saved arrow from WKT and
 * registers it on the edit layer.
 */
using Mapsui.Geometries;
using System.Collections.Generic;
using Application = System.Windows.Application;

namespace d_Viewer.Editing;
/// <summary>
/// 箭线
/// </summary>
internal class ArrowLineFeature : TwoVerticesFeature
{
    #region 属性

    /// <summary>
    /// Backing value for Length; UpdateText refreshes it from the shaft on every call.
    /// </summary>
    private double _length;
    #endregion

    #region 对象

    /// <summary>
    /// Typed view of Geometry; the cast assumes Geometry holds a MultiLineString, as the
    /// constructor and CreateFromText set it.
    /// </summary>
    public MultiLineString multiLineString
    {
        get
        {
            return (MultiLineString)Geometry;
        }
        set
        {
            Geometry = value;
        }
    }
    #endregion

    #region 属性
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
                // Notifies only when the value really changes, so repeated UpdateText calls with
                // the same length raise no event.
                OnPropertyChanged("Length");
            }
        }
    }
    #endregion

    #region 构造函数
    public ArrowLineFeature(Point worldPosition)
        : base(worldPosition)
    {
        // 初始化几何图形
        var line = new List<Point>
        {
            Vertice0.Clone(), Vertice1.Clone(),
        };
        multiLineString = new MultiLineString();
        multiLineString.LineStrings.Add(new LineString(line));

        // Both barbs start empty and are filled by UpdateArrow once drawing moves the tip.
        LineString line1 = new();
        multiLineString.LineStrings.Add(line1);
        LineString line2 = new();
        multiLineString.LineStrings.Add(line2);
    }
    #endregion

    public static ArrowLineFeature CreateFromText(string wkt, MapPageViewModel model)
    {
        var multiLineString = (MultiLineString)Mapsui.Geometries.Geometry.GeomFromText(wkt);

        ArrowLineFeature ezoomfilesctrl = new ArrowLineFeature(multiLineString[0].Vertices[0]);
        // The parsed geometry replaces the one the constructor built, and its first line string is
        // used as the shaft.
        ezoomfilesctrl.multiLineString = multiLineString;
        ezoomfilesctrl.Vertice1 = multiLineString[0].Vertices[1].Clone();

        // Clears the cached render data so the replaced geometry is drawn anew.
        ezoomfilesctrl.RenderedGeometry?.Clear();

        model.EditLayer.Add(ezoomfilesctrl);
        ezoomfilesctrl.CreateAuxiliaryDisplay(model);
        return ezoomfilesctrl;
    }

    public override void UpdateText()
    {
        // The label is offset by +20 in X and −20 in Y from the move point.
        _labelPoint.X = ControlledPoints.MovePoint.X + 20;
        _labelPoint.Y = ControlledPoints.MovePoint.Y - 20;

        var labelText = string.Empty;
        if (DisplayMeasureInfor)
        {
            labelText +=
                $"{Application.Current.FindResource("Length")} {multiLineString[0].Length:F3} μm";
        }
        if (DisplayRemarks && !string.IsNullOrEmpty(Description))
        {
            labelText += "\n " + Description;
        }
        // Length is refreshed even when measurement display is off, so bound views stay current.
        Length = multiLineString[0].Length;
        _labelStyle.Text = labelText;
    }

    public override void Drawing(Point point)
    {
        // The shaft's end follows the cursor.
        MarkFeature.SetPointXY(multiLineString[0].Vertices[1], point);
        base.Drawing(point);
        UpdateArrow();
    }

    /// <summary>
    /// 拖动顶点进行变形。
    /// </summary>
    /// <param name="moveVector"></param>
    public override void Changing(Point moveVector)
    {
        // Position of the dragged handle before the move; it decides which shaft end moves.
        var targetPoint = (Point)ControlledPoints.ChangingBoundaryFeature.Geometry;
        var targetPointNew = targetPoint + moveVector;

        var v0 = multiLineString[0].Vertices[0]; // 在绘制开始状态时，1与2点是重合的。先确定轴线的点是0点，然后移动箭尖点都是在调整1点的xy
        // A handle equal to the shaft start moves Vertices[0]; any other handle moves the tip.
        // When the two points coincide, the start wins.
        var v1 = multiLineString[0].Vertices[1];
        // x,y
        MarkFeature.SetPointXY(v0.Equals(targetPoint) ? v0 : v1, targetPointNew);

        base.Changing(moveVector);

        // Barbs are rebuilt after the base call, from the vertices as the base call leaves them.
        UpdateArrow();
    }

    /// <summary>
    /// 更新箭头。
    /// </summary>
    private void UpdateArrow()
    {
        // Direction of the shaft in radians; each barb goes back from the tip at ±45° to it.
        var angle = Math.Atan2(Vertice1.Y - Vertice0.Y, Vertice1.X - Vertice0.X);
        // 计算两个点的偏移量
        var x1 = Vertice1.X - 20 * Math.Cos(angle + Math.PI / 4);
        var y1 = Vertice1.Y - 20 * Math.Sin(angle + Math.PI / 4);
        // Example: tip (100,0) with angle 0 gives barb ends (85.858,−14.142) and (85.858,14.142);
        // barbs stay 20 units long whatever the shaft length.
        var point1 = new Point(x1, y1);

        var x2 = Vertice1.X - 20 * Math.Cos(angle - Math.PI / 4);
        var y2 = Vertice1.Y - 20 * Math.Sin(angle - Math.PI / 4);
        var point2 = new Point(x2, y2);

        // Each barb starts at a clone of the tip, so neither shares the Vertice1 object.
        multiLineString[1].Vertices = new List<Point>() { Vertice1.Clone(), point1 };
        multiLineString[2].Vertices = new List<Point>() { Vertice1.Clone(), point2 };
    }

    public override void CreateNewName()
    {
        if (_mapPageViewModel != null && _mapPageViewModel.TryGetTarget(out var mapPageViewModel))
        {
            // Post-increment names the arrow with the current counter and then advances it; if the
            // view model is gone, name and index stay unchanged.
            TypeSubIndex = mapPageViewModel.CurMaxArrowLineIndex++;
            Name = (string)$"{Application.Current.FindResource("Arrow")} {TypeSubIndex}";
        }
    }
}
