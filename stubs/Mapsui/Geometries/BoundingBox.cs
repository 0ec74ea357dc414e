// Stand-in for Mapsui 2.x Mapsui.Geometries.BoundingBox: an axis-aligned envelope; "top" is the larger Y (world Y grows upwards).
namespace Mapsui.Geometries
{
    public class BoundingBox
    {
        public BoundingBox(double minX, double minY, double maxX, double maxY)
        {
            MinX = Math.Min(minX, maxX);
            MinY = Math.Min(minY, maxY);
            MaxX = Math.Max(minX, maxX);
            MaxY = Math.Max(minY, maxY);
        }

        /// <summary>
        /// These four bounds are internal and read-only in this stub, whereas Mapsui's BoundingBox
        /// exposes them publicly.
        /// </summary>
        internal double MinX { get; }
        internal double MinY { get; }
        internal double MaxX { get; }
        internal double MaxY { get; }

        public double Width => MaxX - MinX;
        public double Height => MaxY - MinY;

        public Point TopLeft => new Point(MinX, MaxY);
        public Point TopRight => new Point(MaxX, MaxY);
        public Point BottomLeft => new Point(MinX, MinY);
        public Point BottomRight => new Point(MaxX, MinY);

        public Point Centroid => new Point((MinX + MaxX) / 2, (MinY + MaxY) / 2);

        /// <summary>Smallest box holding this box and another.</summary>
        internal BoundingBox Join(BoundingBox other)
        {
            if (other == null) return this;
            return new BoundingBox(Math.Min(MinX, other.MinX), Math.Min(MinY, other.MinY),
                Math.Max(MaxX, other.MaxX), Math.Max(MaxY, other.MaxY));
        }

        internal bool Intersects(BoundingBox box) =>
            box != null && box.MinX <= MaxX && box.MaxX >= MinX && box.MinY <= MaxY && box.MaxY >= MinY;

        public override string ToString() => $"{MinX},{MinY},{MaxX},{MaxY}";
    }
}
