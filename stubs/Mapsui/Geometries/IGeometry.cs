// Stand-in for Mapsui 2.x Mapsui.Geometries.IGeometry: the common surface of the geometries d-Viewer uses.
namespace Mapsui.Geometries
{
    public interface IGeometry
    {
        /// <summary>Envelope of the geometry, computed from its current vertices (null when it has none).</summary>
        BoundingBox BoundingBox { get; }

        /// <summary>Well-known text of the geometry.</summary>
        string AsText();

        /// <summary>Shortest distance from the geometry to a point (0 when the point lies inside an area).</summary>
        double Distance(Point point);
    }
}
