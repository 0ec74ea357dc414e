// Stand-in for Mapsui 2.x Mapsui.Geometries.Quad: the four world corners of the (possibly rotated) window.
namespace Mapsui.Geometries
{
    public class Quad
    {
        public Quad(Point topLeft, Point topRight, Point bottomRight, Point bottomLeft)
        {
            TopLeft = topLeft;
            TopRight = topRight;
            BottomRight = bottomRight;
            BottomLeft = bottomLeft;
        }

        public Point TopLeft { get; set; }
        public Point TopRight { get; set; }
        public Point BottomRight { get; set; }
        public Point BottomLeft { get; set; }

        public BoundingBox ToBoundingBox() => BoxOf(TopLeft, TopRight, BottomRight, BottomLeft);

        private static BoundingBox BoxOf(params Point[] points) =>
            new BoundingBox(points.Min(p => p.X), points.Min(p => p.Y), points.Max(p => p.X), points.Max(p => p.Y));
    }
}
