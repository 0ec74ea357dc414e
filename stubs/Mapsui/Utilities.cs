// Stand-in for Mapsui 2.x Mapsui.Utilities: Easing (animation curve) and BruTile Extent -> BoundingBox.
using Mapsui.Geometries;

namespace Mapsui.Utilities
{
    public class Easing
    {
    }

    public static class BruTileExtentExtensions
    {
        public static BoundingBox ToBoundingBox(this BruTile.Extent extent) =>
            new BoundingBox(extent.MinX, extent.MinY, extent.MaxX, extent.MaxY);
    }
}
