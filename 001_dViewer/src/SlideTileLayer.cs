/*
 * Mapsui tile layer over a slide source whose zoom levels come from a fixed list of resolutions
 * instead of straight from the source schema. When the schema has several resolutions, the whole
 * default list is used. With a single resolution, only the default values around it are kept.
 */
using BruTile;
using Mapsui.Fetcher;
using Mapsui.Layers;
using Mapsui.Providers;
using Mapsui.Rendering;
using OpenSlideSharp.BruTile;
using System;
using System.Collections.Generic;
using System.Linq;

namespace d_Viewer
{
    public class SlideTileLayer : TileLayer
    {
        internal Mapsui.IReadOnlyViewport Viewport;

        public SlideTileLayer(ISlideSource source, int minTiles = 200, int maxTiles = 300, IDataFetchStrategy? dataFetchStrategy = null, IRenderFetchStrategy? renderFetchStrategy = null, int minExtraTiles = -1, int maxExtraTiles = -1, Func<TileInfo, Feature?>? fetchTileAsFeature = null) : base(source, minTiles, maxTiles, dataFetchStrategy, renderFetchStrategy, minExtraTiles, maxExtraTiles, fetchTileAsFeature)
        {
            Name = "TileLayer";
            _slideSource = source;
        }

        /// <summary>
        /// 重写Resolution
        /// </summary>
        public override IReadOnlyList<double> Resolutions
        {
            get
            {
                // The list is rebuilt from the schema on every read.
                var defaultResolutions = new List<double>() { 0.25, 0.5, 1, 2, 4, 8, 16, 32 };
                var source = _slideSource.Schema.Resolutions.Values.Select(d => d.UnitsPerPixel);
                return GetNearest(defaultResolutions, source);
            }
        }

        /// <summary>
        /// Walks the sorted defaults to find the last value below the source minimum and the first
        /// value above the source maximum, then returns that inclusive range. For a single source
        /// resolution of 3: at item 4 (index 4), minIndex becomes 3 and maxIndex becomes 5, so
        /// Skip(3).Take(2) gives [2, 4].
        /// </summary>
        private IReadOnlyList<double> GetNearest(IEnumerable<double> defaultResolutions, IEnumerable<double> sourceResolutions)
        {
            //多个Resolution时使用默认值
            if (sourceResolutions.Count() > 1)
            {
                return defaultResolutions.ToList();
            }

            //最大最小取值
            var orderedSourceResolutions = sourceResolutions.OrderBy(d => d);
            var minSourceResolution = orderedSourceResolutions.FirstOrDefault();
            var maxSourceResolution = orderedSourceResolutions.LastOrDefault();
            //最近index
            int minIndex = -1;
            int maxIndex = defaultResolutions.Count();
            var previousResolution = -1d;
            int index = 0;
            foreach (var item in defaultResolutions.OrderBy(d => d))
            {
                if (previousResolution < minSourceResolution && item >= minSourceResolution)
                {
                    minIndex = index - 1;
                }

                if (previousResolution <= maxSourceResolution && item > maxSourceResolution)
                {
                    maxIndex = index + 1;
                    break;
                }
                index++;
                previousResolution = item;
            }

            // For a source value above 32, neither condition fires, so the indices keep -1 and the
            // list count and every default is returned; Skip with a negative count skips nothing.
            return defaultResolutions.OrderBy(d => d).Skip(minIndex).Take(maxIndex - minIndex).ToList();
        }

        private ISlideSource _slideSource;
    }
}
