using Mapsui.Geometries;
using Mapsui.Layers;
using Mapsui.Providers;
using Mapsui.Styles;
using System.Collections.Generic;

namespace d_Viewer.Editing;
/// <summary>
/// 操控点的类型
/// </summary>
public enum ControlledPointType
{
    /// <summary>
    /// 移动点
    /// </summary>
    MovePoint,
    /// <summary>
    /// 边界点
    /// </summary>

    BoundaryPoint
}

/// <summary>
/// 操控点要素。
/// </summary>
public class ControlledPointFeature : Feature
{
    /// <summary>
    /// 操控点类型
    /// </summary>
    public ControlledPointType PointType;
    /// <summary>
    /// 该操控点所属集合。
    /// </summary>
    public ControlledPoints ControlledPoints;
    /// <summary>
    /// 该操控点所属的要素。
    /// </summary>
    public MarkFeature MarkFeature;
    /// <summary>
    /// 构造函数，初始化操控点类型与所属集合。
    /// </summary>
    /// <param name="pointType"></param>
    /// <param name="controlledPoints"></param>
    public ControlledPointFeature(ControlledPointType pointType, ControlledPoints controlledPoints)
    {
        PointType = pointType;
        ControlledPoints = controlledPoints;
    }



}
/// <summary>
/// 操控点集合
/// </summary>
public class ControlledPoints
{
    public readonly MarkFeature MarkFeature;
    private readonly Style _symbolStyle;

    /// <summary>
    /// 当正在操控边界点时，该属性用于记录当前边界点。
    /// </summary>
    public Feature ChangingBoundaryFeature;

    /// <summary>
    /// 移动点对应的矢量要素
    /// </summary>
    public Feature MovePointFeature;
    /// <summary>
    /// 移动点
    /// </summary>
    public Point MovePoint = new();

    /// <summary>
    /// 边界点 对应的顶点， 如果边界顶点需要变化，直接赋新值。
    /// </summary>
    public List<Point> BoundaryPoints = new();

    /// <summary>
    /// 保存边界点对应的矢量要素。
    /// </summary>
    public List<Feature> BoundaryPointFeatures = new();
    /// <summary>
    /// 构造函数，构造符号。
    /// </summary>
    public ControlledPoints(MarkFeature markFeature)
    {
        MarkFeature = markFeature;
        // 样式开头定义
        var ptStyle = new SymbolStyle
        {
            Outline = new Pen(Color.Black, 1),
            Fill = new Brush(Color.White),
        };

        ptStyle.Opacity = 1;
        ptStyle.SymbolScale = 0.5d;
        _symbolStyle = ptStyle;
    }
    /// <summary>
    /// 设置移动点的horizontal与vertical坐标。
    /// </summary>
    /// <param name="x"></param>
    /// <param name="y"></param>
    public void SetMovePointXY(double x, double y)
    {
        MovePoint.X = x;
        MovePoint.Y = y;
    }

    /// <summary>
    /// 设置移动点的horizontal与vertical坐标。
    /// </summary>
    /// <param name="pt"></param>
    public void SetMovePointXY(Point pt)
    {
        MovePoint.X = pt.X;
        MovePoint.Y = pt.Y;
    }

    /// <summary>
    /// 添加边界操控点
    /// </summary>
    /// <param name="pt"></param>
    public void AddBoundaryPoint(Point pt)
    {
        BoundaryPoints.Add(pt);
    }

    /// <summary>
    /// 创建操控点矢量要素
    /// </summary>
    public void CreateFeatures(WritableLayer layer)
    {
        foreach (var point in BoundaryPoints)
        {
            ControlledPointFeature pointFeature = new(ControlledPointType.BoundaryPoint, this)
            {
                Geometry = point,
                MarkFeature = MarkFeature,
            };
            pointFeature.Styles.Add(_symbolStyle);

            BoundaryPointFeatures.Add(pointFeature);
            layer.Add(pointFeature);
        }

        MovePointFeature = new ControlledPointFeature(ControlledPointType.MovePoint, this)
        {
            Geometry = MovePoint,
            MarkFeature = MarkFeature,
        };
        MovePointFeature.Styles.Add(_symbolStyle);

        layer.Add(MovePointFeature);
    }
    /// <summary>
    /// 控制操控点是否可见。
    /// </summary>
    /// <param name="visible">True：可见；false：不可见</param>
    public void SetVisible(bool visible)
    {
        _symbolStyle.Opacity = visible ? 1 : 0;
    }

}
