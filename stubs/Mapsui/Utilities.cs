// Stand-in for Mapsui 2.x Mapsui.Utilities: Easing (animation curve) and BruTile Extent -> BoundingBox.
using Mapsui.Geometries;

namespace Mapsui.Utilities
{
    public class Easing
    {
        public Easing(Func<double, double> ease)
        {
            Ease = ease;
        }

        /// <summary>Maps animation progress 0..1 to eased progress.</summary>
        public Func<double, double> Ease { get; }
    }

    public static class BruTileExtentExtensions
    {
        public static BoundingBox ToBoundingBox(this BruTile.Extent extent) =>
            new BoundingBox(extent.MinX, extent.MinY, extent.MaxX, extent.MaxY);
    }
}
