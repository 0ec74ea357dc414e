/*
 * Extends ITileProvider with a BruTile tile schema, a name and attribution.
 */
namespace OpenSlideSharp.BruTile
{
    public interface ITileSource : ITileProvider
    {
        global::BruTile.ITileSchema Schema { get; }
        string Name { get; }
        global::BruTile.Attribution Attribution { get; }

    }
}
