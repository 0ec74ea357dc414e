// Stand-in for Mapsui 2.x Mapsui.Geometries.Quad: the four world corners of the (possibly rotated) window.
namespace Mapsui.Geometries
{
    public class Quad
    {
        internal Quad(Point topLeft, Point topRight, Point bottomRight, Point bottomLeft)
        {
            TopLeft = topLeft;
            TopRight = topRight;
            BottomRight = bottomRight;
            BottomLeft = bottomLeft;
        }

        public Point TopLeft { get; }
        public Point TopRight { get; }
        public Point BottomRight { get; }
        public Point BottomLeft { get; }

        internal BoundingBox ToBoundingBox() => BoxOf(TopLeft, TopRight, BottomRight, BottomLeft);

        private static BoundingBox BoxOf(params Point[] points) =>
            new BoundingBox(points.Min(p => p.X), points.Min(p => p.Y), points.Max(p => p.X), points.Max(p => p.Y));
    }
}
