/*
 * Extracts vertex lists from Mapsui geometries so callers can read or move vertices. Point,
 * LineString and Polygon are supported by GetVertexLists; MainVertices also flattens
 * MultiLineString. Any other type throws NotImplementedException.
 */
using Mapsui.Geometries;

namespace d_Viewer.ExtensionMethods;

public static class GeometryExtensions
{
    /// <summary>
    /// Get all vertex lists for the geometry.
    /// </summary>
    public static IList<IList<Point>> GetVertexLists(this IGeometry geometry)
    {
        if (geometry is Point p)
        {
            return new List<IList<Point>> { new List<Point> { p } };
        }

        if (geometry is LineString lineString)
        {
            // A new list holding the same Point objects; adding to it leaves the line unchanged.
            return new List<IList<Point>> { new List<Point>(lineString.Vertices) };
        }

        if (geometry is Polygon polygon)
        {
            // The polygon's ring lists themselves are returned, exterior first and then each
            // interior ring.
            var result = new List<IList<Point>> { polygon.ExteriorRing.Vertices };
            result.AddRange(polygon.InteriorRings.Select(i => i.Vertices));
            return result;
        }

        throw new NotImplementedException();
    }

    /// <summary>
    /// Returns the main vertex list of an IGeometry.
    /// </summary>
    public static IList<Point> MainVertices(this IGeometry geometry)
    {
        switch (geometry)
        {
            case LineString lineString:
                // The geometry's own list is returned, so changes to it change the geometry.
                return lineString.Vertices;
            case Polygon polygon:
                return polygon.ExteriorRing.Vertices;
            case Point p:
                return new List<Point> { p };
            // The merged list is new, but its points are the line strings' own objects; with an
            // arrow it holds the shaft followed by both barbs.
            case MultiLineString multiLineString:
            {
                // merge to one list
                var result = new List<Point>();
                foreach (var ls in multiLineString.LineStrings)
                {
                    foreach (var v in ls.Vertices)
                    {
                        result.Add(v);
                    }
                }

                return result;
            }
            default:
                throw new NotImplementedException();
        }
    }
}
