// Stand-in for Mapsui 2.x Mapsui.Geometries.Geometry: base of the geometries, with WKT in (GeomFromText) and out (AsText).
namespace Mapsui.Geometries
{
    public abstract class Geometry : IGeometry
    {
        public abstract BoundingBox BoundingBox { get; }

        public abstract double Distance(Point point);

        public string AsText() => WktWriter.Write(this);

        public override string ToString() => AsText();

        /// <summary>Parses well-known text (POINT, LINESTRING, LINEARRING, POLYGON, MULTILINESTRING).</summary>
        public static Geometry GeomFromText(string wellKnownText) => WktReader.Read(wellKnownText);

        internal static BoundingBox BoxOf(IEnumerable<Point> points)
        {
            BoundingBox box = null;
            foreach (var p in points)
            {
                if (p == null) continue;
                box = box == null ? new BoundingBox(p.X, p.Y, p.X, p.Y) : box.Join(new BoundingBox(p.X, p.Y, p.X, p.Y));
            }
            return box;
        }
    }
}
