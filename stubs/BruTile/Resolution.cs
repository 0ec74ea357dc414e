// Stand-in for BruTile.Resolution (BruTile 4.x): one level of a tile pyramid.
namespace BruTile
{
    public readonly struct Resolution
    {
        /// <summary>
        /// Unlike BruTile, level, origin, matrix size and scale are discarded.
        /// </summary>
        public Resolution(int level, double unitsPerPixel, int tileWidth = 256, int tileHeight = 256,
            double left = 0, double top = 0, long matrixWidth = 0, long matrixHeight = 0, double scaleDenominator = 0)
        {
            UnitsPerPixel = unitsPerPixel;
            TileWidth = tileWidth;
            TileHeight = tileHeight;
        }

        public double UnitsPerPixel { get; }
        public int TileWidth { get; }
        public int TileHeight { get; }
    }
}
