// Stand-in for BruTile.Extent (BruTile 4.x): an axis-aligned rectangle in world units.
namespace BruTile
{
    public readonly struct Extent
    {
        public double MinX { get; }
        public double MinY { get; }
        public double MaxX { get; }
        public double MaxY { get; }

        public Extent(double minX, double minY, double maxX, double maxY)
        {
            if (minX > maxX || minY > maxY) throw new ArgumentException("min must not be larger than max");
            MinX = minX; MinY = minY; MaxX = maxX; MaxY = maxY;
        }

        public double Width => MaxX - MinX;
        public double Height => MaxY - MinY;

        internal bool Intersects(Extent box) =>
            !(box.MinX > MaxX || box.MaxX < MinX || box.MinY > MaxY || box.MaxY < MinY);

        internal Extent Intersect(Extent other) =>
            new Extent(Math.Max(MinX, other.MinX), Math.Max(MinY, other.MinY), Math.Min(MaxX, other.MaxX), Math.Min(MaxY, other.MaxY));

        public override string ToString() => $"{MinX},{MinY},{MaxX},{MaxY}";
    }
}
