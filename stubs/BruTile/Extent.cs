// Stand-in for BruTile.Extent (BruTile 4.x): an axis-aligned rectangle in world units.
namespace BruTile
{
    public readonly struct Extent : IEquatable<Extent>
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
        public double CenterX => (MinX + MaxX) / 2.0;
        public double CenterY => (MinY + MaxY) / 2.0;

        public bool Intersects(Extent box) =>
            !(box.MinX > MaxX || box.MaxX < MinX || box.MinY > MaxY || box.MaxY < MinY);

        public Extent Intersect(Extent other) =>
            new Extent(Math.Max(MinX, other.MinX), Math.Max(MinY, other.MinY), Math.Min(MaxX, other.MaxX), Math.Min(MaxY, other.MaxY));

        public bool Equals(Extent other) => MinX == other.MinX && MinY == other.MinY && MaxX == other.MaxX && MaxY == other.MaxY;
        public override bool Equals(object obj) => obj is Extent e && Equals(e);
        public override int GetHashCode() => HashCode.Combine(MinX, MinY, MaxX, MaxY);
        public static bool operator ==(Extent a, Extent b) => a.Equals(b);
        public static bool operator !=(Extent a, Extent b) => !a.Equals(b);
        public override string ToString() => $"{MinX},{MinY},{MaxX},{MaxY}";
    }
}
