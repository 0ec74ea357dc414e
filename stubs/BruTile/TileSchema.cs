// Stand-in for BruTile.ITileSchema / BruTile.TileSchema (BruTile 4.x): levels, extent, origin and tile lookup.
namespace BruTile
{
    public interface ITileSchema
    {
        Extent Extent { get; }
        IDictionary<int, Resolution> Resolutions { get; }
        IEnumerable<TileInfo> GetTileInfos(Extent extent, int level);
    }

    public class TileSchema : ITileSchema
    {
        public string Format { get; set; }
        public YAxis YAxis { get; set; } = YAxis.TMS;
        public Extent Extent { get; set; }
        public double OriginX { get; set; }
        public double OriginY { get; set; }
        public IDictionary<int, Resolution> Resolutions { get; } = new Dictionary<int, Resolution>();

        /// <summary>The tiles of a level that cover the extent (clipped to the schema's extent).</summary>
        public IEnumerable<TileInfo> GetTileInfos(Extent extent, int level)
        {
            if (!Resolutions.TryGetValue(level, out var r) || !extent.Intersects(Extent)) yield break;
            var clip = extent.Intersect(Extent);
            double tileW = r.TileWidth * r.UnitsPerPixel, tileH = r.TileHeight * r.UnitsPerPixel;
            int minCol = (int)Math.Floor((clip.MinX - OriginX) / tileW);
            int maxCol = (int)Math.Ceiling((clip.MaxX - OriginX) / tileW) - 1;
            int minRow, maxRow;
            if (YAxis == YAxis.OSM)
            {
                minRow = (int)Math.Floor((OriginY - clip.MaxY) / tileH);
                maxRow = (int)Math.Ceiling((OriginY - clip.MinY) / tileH) - 1;
            }
            else
            {
                minRow = (int)Math.Floor((clip.MinY - OriginY) / tileH);
                maxRow = (int)Math.Ceiling((clip.MaxY - OriginY) / tileH) - 1;
            }
            for (int row = minRow; row <= Math.Max(minRow, maxRow); row++)
                for (int col = minCol; col <= Math.Max(minCol, maxCol); col++)
                {
                    double minX = OriginX + col * tileW;
                    double minY = YAxis == YAxis.OSM ? OriginY - (row + 1) * tileH : OriginY + row * tileH;
                    yield return new TileInfo
                    {
                        Index = new TileIndex(col, row, level),
                        Extent = new Extent(minX, minY, minX + tileW, minY + tileH)
                    };
                }
        }
    }
}
