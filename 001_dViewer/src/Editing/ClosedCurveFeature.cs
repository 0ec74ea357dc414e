/*
 * Represents a closed free-hand curve that keeps the open curve's drawing behaviour and adds an
 * enclosed area. CreateFromText rebuilds one from WKT and registers it on the edit layer.
 * UpdateText recomputes both length and area from the current vertices before it builds the label.
 */
using Mapsui.Geometries;
using Application = System.Windows.Application;

namespace d_Viewer.Editing;

/// <summary>
/// 闭合自由曲线
/// </summary>
internal class ClosedCurveFeature : CurveFeature
{
    private double _area;
    /// <summary>
    /// 面积
    /// </summary>
    public double Area
    {
        get => _area;
        set
        {
            // Raises the Area change notification only when the value differs, so repeated
            // UpdateText calls on an unchanged shape notify nothing.
            if (_area != value)
            {
                _area = value;
                OnPropertyChanged("Area");
            }
        }
    }

    public ClosedCurveFeature(Point worldPosition)
        : base(worldPosition)
    {
    }

    /// <summary>
    /// The new modifier hides the base factory, so calling it through this class yields a
    /// ClosedCurveFeature. The cast throws InvalidCastException if the WKT describes anything other
    /// than a line string.
    /// </summary>
    public static new ClosedCurveFeature CreateFromText(string wkt, MapPageViewModel model)
    {
        var linestring = (LineString)Mapsui.Geometries.Geometry.GeomFromText(wkt);

        ClosedCurveFeature closedCurveFeature = new ClosedCurveFeature(linestring.Vertices[0]);
        closedCurveFeature.Geometry = linestring;
        closedCurveFeature.Vertice0 = linestring.BoundingBox.TopLeft;
        closedCurveFeature.Vertice1 = linestring.BoundingBox.TopRight;
        closedCurveFeature.Vertice2 = linestring.BoundingBox.BottomRight;
        closedCurveFeature.Vertice3 = linestring.BoundingBox.BottomLeft;

        closedCurveFeature.RenderedGeometry?.Clear();

        model.EditLayer.Add(closedCurveFeature);
        closedCurveFeature.CreateAuxiliaryDisplay(model);
        return closedCurveFeature;
    }

    public override void UpdateText()
    {
        _labelPoint.X = ControlledPoints.MovePoint.X + 20;
        _labelPoint.Y = ControlledPoints.MovePoint.Y - 20;
        var labelText = string.Empty;
        // The curve's vertices are treated as a ring, so the area covers the region they enclose
        // even though the stored geometry stays a line string.
        var polygon = new Polygon(new LinearRing(LineString.Vertices));
        Area = polygon.Area;
        Length = LineString.Length;

        if (DisplayMeasureInfor)
        {
            // The F3 format rounds to three decimals, so a length of 12.34567 is shown as 12.346.
            labelText +=
                $"{Application.Current.FindResource("Length")} {Length:F3} μm";
            labelText +=
                $"\n{Application.Current.FindResource("Area")} {Area:F3} μm²";
        }
        if (DisplayRemarks && !string.IsNullOrEmpty(Description))
        {
            labelText += "\n " + Description;
        }
        _labelStyle.Text = labelText;
    }
}
