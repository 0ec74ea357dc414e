// Stand-in for Mapsui 2.x Mapsui.Geometries.LineString: an ordered list of vertices with length and distance.
namespace Mapsui.Geometries
{
    public class LineString : Geometry
    {
        public LineString()
        {
        }

        public LineString(IEnumerable<Point> vertices)
        {
            Vertices = new List<Point>(vertices);
        }

        public IList<Point> Vertices { get; set; } = new List<Point>();

        /// <summary>Sum of the segment lengths.</summary>
        public double Length
        {
            get
            {
                double length = 0;
                for (int i = 1; i < Vertices.Count; i++)
                {
                    length += Vertices[i - 1].Distance(Vertices[i]);
                }
                return length;
            }
        }

        public override BoundingBox BoundingBox => BoxOf(Vertices);

        public override double Distance(Point point)
        {
            if (Vertices.Count == 0) return double.MaxValue;
            if (Vertices.Count == 1) return Vertices[0].Distance(point);
            double min = double.MaxValue;
            for (int i = 1; i < Vertices.Count; i++)
            {
                min = Math.Min(min, SegmentDistance(point, Vertices[i - 1], Vertices[i]));
            }
            return min;
        }

        internal static double SegmentDistance(Point p, Point a, Point b)
        {
            var dx = b.X - a.X;
            var dy = b.Y - a.Y;
            var lengthSquared = dx * dx + dy * dy;
            if (lengthSquared == 0) return p.Distance(a);
            var t = Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lengthSquared, 0, 1);
            var qx = a.X + t * dx - p.X;
            var qy = a.Y + t * dy - p.Y;
            return Math.Sqrt(qx * qx + qy * qy);
        }
    }
}
