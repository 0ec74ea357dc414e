// Stand-in for Mapsui 2.x Mapsui.Geometries.Polygon: an exterior ring with optional holes, with area and containment.
namespace Mapsui.Geometries
{
    public class Polygon : Geometry
    {
        public Polygon()
        {
        }

        public Polygon(LinearRing exteriorRing)
        {
            ExteriorRing = exteriorRing;
        }

        public LinearRing ExteriorRing { get; set; } = new LinearRing();

        public IList<LinearRing> InteriorRings { get; } = new List<LinearRing>();

        /// <summary>Area of the exterior ring less the holes.</summary>
        public double Area => ExteriorRing.Area - InteriorRings.Sum(r => r.Area);

        public override BoundingBox BoundingBox => ExteriorRing?.BoundingBox;

        /// <summary>True when the point is inside the exterior ring and outside every hole.</summary>
        private bool Contains(Point point) =>
            ExteriorRing != null && ExteriorRing.IsPointWithin(point) && !InteriorRings.Any(r => r.IsPointWithin(point));

        public override double Distance(Point point)
        {
            if (Contains(point)) return 0;
            var d = ExteriorRing?.Distance(point) ?? double.MaxValue;
            foreach (var ring in InteriorRings) d = Math.Min(d, ring.Distance(point));
            return d;
        }
    }
}
