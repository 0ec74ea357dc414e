// Stand-in for BruTile.Resolution (BruTile 4.x): one level of a tile pyramid.
namespace BruTile
{
    public readonly struct Resolution
    {
        public Resolution(int level, double unitsPerPixel, int tileWidth = 256, int tileHeight = 256,
            double left = 0, double top = 0, long matrixWidth = 0, long matrixHeight = 0, double scaleDenominator = 0)
        {
            Level = level;
            UnitsPerPixel = unitsPerPixel;
            TileWidth = tileWidth;
            TileHeight = tileHeight;
            Left = left;
            Top = top;
            MatrixWidth = matrixWidth;
            MatrixHeight = matrixHeight;
            ScaleDenominator = scaleDenominator;
        }

        public int Level { get; }
        public double UnitsPerPixel { get; }
        public int TileWidth { get; }
        public int TileHeight { get; }
        public double Left { get; }
        public double Top { get; }
        public long MatrixWidth { get; }
        public long MatrixHeight { get; }
        public double ScaleDenominator { get; }
    }
}
