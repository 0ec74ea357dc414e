// Stand-in for Mapsui 2.x Mapsui.Layers.TileLayer over a BruTile tile source: extent, resolutions and tile cache of
// the source. It fetches nothing by itself (rendering is a stand-in).
using BruTile;
using BruTile.Cache;
using Mapsui.Fetcher;
using Mapsui.Geometries;
using Mapsui.Providers;
using Mapsui.Rendering;
using Mapsui.Utilities;

namespace Mapsui.Layers
{
    public class TileLayer : BaseLayer
    {
        public TileLayer(ITileSource tileSource, int minTiles = 200, int maxTiles = 300, IDataFetchStrategy dataFetchStrategy = null,
            IRenderFetchStrategy renderFetchStrategy = null, int minExtraTiles = -1, int maxExtraTiles = -1,
            Func<TileInfo, Feature> fetchTileAsFeature = null)
        {
            TileSource = tileSource;
            MemoryCache = new MemoryCache<Feature>(minTiles, maxTiles);
        }

        public ITileSource TileSource { get; }

        private MemoryCache<Feature> MemoryCache { get; }

        public override BoundingBox Envelope => TileSource?.Schema?.Extent.ToBoundingBox();

        /// <summary>Units per pixel of the source's levels, finest first.</summary>
        public override IReadOnlyList<double> Resolutions =>
            TileSource?.Schema?.Resolutions.Values.Select(r => r.UnitsPerPixel).OrderBy(r => r).ToList() ?? new List<double>();

        /// <summary>No tile features: this stand-in fetches no tiles (rendering is a stand-in).</summary>
        public override IEnumerable<IFeature> GetFeaturesInView(BoundingBox box, double resolution) => Enumerable.Empty<IFeature>();

        /// <summary>Stops fetching tiles.</summary>
        public void AbortFetch()
        {
            Busy = false;
        }

        /// <summary>Drops every cached tile.</summary>
        public void ClearCache()
        {
            MemoryCache.Clear();
        }
    }
}
