/*
 * Generates outline points for an ellipse with the given radii, centred on topLeftPoint, using x =
 * a·cos θ and y = b·sin θ at even angle steps.
 */
using Mapsui.Geometries;

namespace d_Viewer.Editing;
internal class Ellipse
{
    public Point topLeftPoint;
    public double MajorRadius { get; private set; } // 长轴
    public double MinorRadius { get; private set; } // 短轴

    public Ellipse(double majorRadius, double minorRadius)
    {
        MajorRadius = majorRadius;
        MinorRadius = minorRadius;
    }
    // 提供方法用于生成边界点集合
    public List<Point> GetBoundaryPoints(int numberOfPoints = 100)
    {
        var points = new List<Point>();
        double angleIncrement = 2 * Math.PI / numberOfPoints;

        // The inclusive bound yields numberOfPoints + 1 points, with the last repeating the first;
        // the default gives 101.
        for (int i = 0; i <= numberOfPoints; i++)
        {
            double angle = i * angleIncrement;
            double x = MajorRadius * Math.Cos(angle);
            double y = MinorRadius * Math.Sin(angle);

            points.Add(new Point(x + topLeftPoint.X, y + topLeftPoint.Y));
        }

        return points;
    }

}
