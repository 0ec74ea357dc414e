// Stand-in for Mapsui 2.x Mapsui.Geometries.LinearRing: a closed line string bounding an area.
namespace Mapsui.Geometries
{
    public class LinearRing : LineString
    {
        public LinearRing()
        {
        }

        public LinearRing(IEnumerable<Point> vertices) : base(vertices)
        {
        }

        /// <summary>Enclosed area (shoelace formula; the ring is taken as closed whether or not the last vertex repeats the first).</summary>
        internal double Area => Math.Abs(SignedArea());

        internal double SignedArea()
        {
            double sum = 0;
            int n = Vertices.Count;
            for (int i = 0; i < n; i++)
            {
                var a = Vertices[i];
                var b = Vertices[(i + 1) % n];
                sum += a.X * b.Y - b.X * a.Y;
            }
            return sum / 2;
        }

        /// <summary>Even-odd test of a point against the ring.</summary>
        internal bool IsPointWithin(Point point)
        {
            bool inside = false;
            int n = Vertices.Count;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                var vi = Vertices[i];
                var vj = Vertices[j];
                if ((vi.Y > point.Y) != (vj.Y > point.Y) &&
                    point.X < (vj.X - vi.X) * (point.Y - vi.Y) / (vj.Y - vi.Y) + vi.X)
                {
                    inside = !inside;
                }
            }
            return inside;
        }

        public override double Distance(Point point)
        {
            var d = base.Distance(point);
            if (Vertices.Count > 1)
            {
                d = Math.Min(d, SegmentDistance(point, Vertices[Vertices.Count - 1], Vertices[0]));
            }
            return d;
        }
    }
}
