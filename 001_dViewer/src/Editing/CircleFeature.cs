/*
 * Draws a circle as a 101-point polygon ring around a fixed center and keeps four corner vertices
 * on the square that bounds it. The center is the first clicked position. Drawing sets the radius
 * to the distance from the center to the cursor, rebuilds the ring and moves the corners.
 * UpdateText then reads the ring's bounding box to derive the half axes, area and perimeter shown
 * in the label. CreateFromText restores a saved polygon from WKT and takes the corners from its
 * bounding box.
 */
using Mapsui.Geometries;
using System.Collections.Generic;
using Application = System.Windows.Application;

namespace d_Viewer.Editing;
/// <summary>
///  圆，实际是特殊的椭圆
/// </summary>
internal class CircleFeature : FourVerticesFeature
{
    /// <summary>
    /// Center of the circle, cloned so it stays independent of Vertice0, which Drawing moves to a
    /// corner.
    /// </summary>
    public Point _centerPoint;

    private double _longHalfAxisLength;
    private double _shortHalfAxisLength;
    private double _perimeter;
    private double _area;
    #region 属性
    /// <summary>
    /// Typed accessor; it assumes Geometry is the Polygon set in the constructor or CreateFromText.
    /// </summary>
    public LinearRing ExteriorRing
    {
        get
        {
            return ((Polygon)(Geometry)).ExteriorRing;
        }
        set
        {
            ((Polygon)(Geometry)).ExteriorRing = value;
        }
    }

    /// <summary>
    /// 长半轴长度
    /// </summary>
    public double LongHalfAxisLength
    {
        get
        {
            return _longHalfAxisLength;
        }
        set
        {
            // Notifies only on a real change; the other measurement properties follow the same
            // rule.
            if (_longHalfAxisLength != value)
            {
                _longHalfAxisLength = value;
                OnPropertyChanged("LongHalfAxisLength");
            }
        }
    }

    /// <summary>
    /// 短半轴长度
    /// </summary>
    public double ShortHalfAxisLength
    {
        get
        {
            return _shortHalfAxisLength;
        }
        set
        {
            if (_shortHalfAxisLength != value)
            {
                _shortHalfAxisLength = value;
                OnPropertyChanged("ShortHalfAxisLength");
            }
        }
    }

    /// <summary>
    /// 周长
    /// </summary>
    public double Perimeter
    {
        get
        {
            return _perimeter;
        }
        set
        {
            if (_perimeter != value)
            {
                _perimeter = value;
                OnPropertyChanged("Perimeter");
            }
        }
    }

    /// <summary>
    /// 面积
    /// </summary>
    public double Area
    {
        get
        {
            return _area;
        }
        set
        {
            if (_area != value)
            {
                _area = value;
                OnPropertyChanged("Area");
            }
        }
    }
    #endregion
    #region 构造函数
    public CircleFeature(Point worldPosition)
        : base(worldPosition)
    {
        _centerPoint = Vertice0.Clone();
        // 初始化几何图形
        Geometry = new Polygon
        {
            ExteriorRing = new LinearRing()
        };

    }
    #endregion
    public static CircleFeature CreateFromText(string wkt, MapPageViewModel model)
    {
        var polygon = (Polygon)Mapsui.Geometries.Geometry.GeomFromText(wkt);

        // Corners are taken from the polygon's bounding box in the order top-left, top-right,
        // bottom-right, bottom-left.
        CircleFeature circlefeature = new CircleFeature(polygon.BoundingBox.TopLeft);
        circlefeature.Geometry = polygon;
        circlefeature.Vertice1 = polygon.BoundingBox.TopRight;
        circlefeature.Vertice2 = polygon.BoundingBox.BottomRight;
        circlefeature.Vertice3 = polygon.BoundingBox.BottomLeft;

        circlefeature.RenderedGeometry?.Clear();

        model.EditLayer.Add(circlefeature);
        circlefeature.CreateAuxiliaryDisplay(model);
        return circlefeature;
    }
    public override void UpdateText()
    {
        var width = ExteriorRing.BoundingBox.Width;
        var height = ExteriorRing.BoundingBox.Height;

        // Swaps so that width is the longer side; a 10×6 box gives half axes 5 and 3.
        if (height > width)
        {
            var tem = width;
            width = height;
            height = tem;
        }

        // The label is anchored at the bounding box's bottom-right corner.
        _labelPoint.X = ExteriorRing.BoundingBox.BottomRight.X;
        _labelPoint.Y = ExteriorRing.BoundingBox.BottomRight.Y;

        LongHalfAxisLength = width / 2;
        ShortHalfAxisLength = height / 2;

        // Uses the unswapped box, which gives the same product. For equal sides the perimeter
        // formula reduces to 2πr; radius 5 gives area 78.540 and perimeter 31.416.
        Area = ExteriorRing.BoundingBox.Width / 2 * (ExteriorRing.BoundingBox.Height / 2) * Math.PI;
        // 短轴周长算法：椭圆的circumference = 2 * pi * 0.5b + 4 * (0.5a - 0.5b);
        Perimeter = 2 * Math.PI * (height / 2) + 4 * (width / 2 - height / 2);
        var labelText = string.Empty;

        if (DisplayMeasureInfor)
        {
            labelText +=
                $"{Application.Current.FindResource("LongHalfAxis")} {LongHalfAxisLength:F3} μm\n" +
                $"{Application.Current.FindResource("ShortHalfAxis")} {ShortHalfAxisLength:F3} μm\n" +
                $"{Application.Current.FindResource("Area")} {Area:F3} μm²\n" +
                $"{Application.Current.FindResource("Perimeter")} {Perimeter:F3} μm";
        }
        if (DisplayRemarks && !string.IsNullOrEmpty(Description))
        {
            labelText += "\n " + Description;
        }
        _labelStyle.Text = labelText;
    }
    public override void Drawing(Point point)
    {
        // Radius is the distance from the center to the cursor; center (0,0) and cursor (3,4) give
        // 5.
        var outLen = _centerPoint.Distance(point);

        //通过公式x=x0+a*cos@，y=y0+b*sin@绘制椭圆，0<=@<=2*pi，@能被2*pi等分 
        int count = 100;
        double angel = 2 * Math.PI / count; //将圆看成count（可改）等边形，得到每条边所对应的角度 
        var ringPoints = new List<Point>();
        // i runs from 0 to count inclusive, so the ring gets 101 points and the last one repeats
        // the first, closing it.
        for (int i = 0; i <= count; i++) //遍历椭圆上的点 
        {
            double ang = i * angel; //当前为椭圆上点时，对应的角度 
            double xx = outLen * Math.Cos(ang); //对应角度的正方向长度（余弦定理） 
            double yy = outLen * Math.Sin(ang); //对应角度的正方向长度（正弦定理） 
            ringPoints.Add(new Point(xx + _centerPoint.X, yy + _centerPoint.Y)); //将点加入到数组中 
        }

        // Each call builds a new ring that replaces the previous one.
        ExteriorRing = new LinearRing(ringPoints);

        // Corners of the square around the circle; radius 5 about (0,0) spans (−5,−5) to (5,5).
        double x0 = _centerPoint.X - outLen;
        double x1 = _centerPoint.X + outLen;
        double y0 = _centerPoint.Y - outLen;
        double y1 = _centerPoint.Y + outLen;

        // x,y
        MarkFeature.SetPointXY(Vertice0, new Point(x0, y0));
        MarkFeature.SetPointXY(Vertice1, new Point(x1, y0));
        MarkFeature.SetPointXY(Vertice2, new Point(x1, y1));
        MarkFeature.SetPointXY(Vertice3, new Point(x0, y1));
    }

    public override void CreateNewName()
    {
        if (_mapPageViewModel != null && _mapPageViewModel.TryGetTarget(out var mapPageViewModel))
        {
            // Same post-increment naming as other features; nothing changes if the view model is
            // gone.
            TypeSubIndex = mapPageViewModel.CurCircleIndex++;
            Name = (string)$"{Application.Current.FindResource("Circle")} {TypeSubIndex}";
        }
    }
}
