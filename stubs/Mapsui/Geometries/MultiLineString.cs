// Stand-in for Mapsui 2.x Mapsui.Geometries.MultiLineString: a list of line strings (d-Viewer's arrows).
namespace Mapsui.Geometries
{
    public class MultiLineString : Geometry
    {
        public IList<LineString> LineStrings { get; } = new List<LineString>();

        public LineString this[int index] => LineStrings[index];

        public override BoundingBox BoundingBox => BoxOf(LineStrings.SelectMany(l => l.Vertices));

        public override double Distance(Point point) =>
            LineStrings.Count == 0 ? double.MaxValue : LineStrings.Min(l => l.Distance(point));
    }
}
