// Stand-in for Mapsui 2.x Mapsui.Geometries.Point: a mutable x/y point (world or screen units) with vector arithmetic.
namespace Mapsui.Geometries
{
    public class Point : Geometry, IEquatable<Point>
    {
        public Point()
        {
        }

        public Point(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }

        public double Y { get; set; }

        public Point Clone() => new Point(X, Y);

        public override BoundingBox BoundingBox => new BoundingBox(X, Y, X, Y);

        public override double Distance(Point point)
        {
            var dx = X - point.X;
            var dy = Y - point.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        public static Point operator +(Point a, Point b) => new Point(a.X + b.X, a.Y + b.Y);

        public static Point operator -(Point a, Point b) => new Point(a.X - b.X, a.Y - b.Y);

        public bool Equals(Point other) => other is not null && X == other.X && Y == other.Y;

        public override bool Equals(object obj) => obj is Point p && Equals(p);

        public override int GetHashCode() => HashCode.Combine(X, Y);
    }
}
