/*
 * Writes a small uncompressed RGB TIFF laid out like an Aperio SVS: a tiled full-size level,
 * optionally a tiled half-size level, then optionally stripped label and macro pages. Every pixel
 * of the tiled levels comes from Pixel at level-0 coordinates, so tests can predict what a reader
 * returns at any level. Each page sets its tags through SetCommon and is closed with
 * WriteDirectory before the next one starts.
 */
using BitMiracle.LibTiff.Classic;

namespace Library.Tests
{
    /// <summary>
    /// Makes small slide files for tests: a tiled pyramidal TIFF whose ImageDescription starts with "Aperio",
    /// so OpenSlide reads it as SVS. Level 0 is made of 100x100 blocks (R and G from the block, B from x+y);
    /// level 1 holds every second pixel of level 0. Optional stripped label (red) and macro (blue) images.
    /// </summary>
    public static class TestSlides
    {
        public const double Mpp = 0.5;
        public const int TileSize = 256;

        /// <summary>The (R, G, B) written at level-0 coordinates (x, y).</summary>
        public static (byte R, byte G, byte B) Pixel(long x, long y) =>
            ((byte)(25 * (x / 100) + 10), (byte)(30 * (y / 100) + 10), (byte)((x + y) % 256));

        /// <summary>
        /// Any levels value above 1 still gives exactly two levels. mpp goes into the description
        /// text and nowhere else in the file.
        /// </summary>
        public static string MakeSvs(string path, int width = 1000, int height = 700, bool withLabelAndMacro = true, double mpp = Mpp, int levels = 2)
        {
            // The using block closes the TIFF before the path is returned, so the file is complete
            // when a caller opens it.
            using (var tif = Tiff.Open(path, "w"))
            {
                // A first line of text, then fields split by '|' as "key = value". The invariant
                // culture keeps the decimal point a '.' whatever the machine's locale, for example
                // MPP = 0.5.
                var description = $"Aperio Image Library v10.0.51\r\n{width}x{height} [0,100 {width}x{height}] ({TileSize}x{TileSize}) RAW|AppMag = 20|MPP = {mpp.ToString(System.Globalization.CultureInfo.InvariantCulture)}|WSIType = Tissue";
                WriteTiledLevel(tif, width, height, 1, description);
                // Half size with downsample 2, so level-1 pixel (x, y) gets the colour of level-0
                // pixel (2x, 2y); 1000 x 700 gives 500 x 350.
                if (levels > 1) WriteTiledLevel(tif, width / 2, height / 2, 2, "Aperio Image Library v10.0.51\r\nlevel 1");
                if (withLabelAndMacro)
                {
                    // Single-colour pages, label red and macro blue, each stored as one strip.
                    WriteStripped(tif, 200, 100, (255, 0, 0), "Aperio Image Library v10.0.51\nlabel 200x100");
                    WriteStripped(tif, 300, 100, (0, 0, 255), "Aperio Image Library v10.0.51\nmacro 300x100");
                }
            }
            return path;
        }

        /// <summary>
        /// Tags every page shares; they are set before that page's data is written.
        /// </summary>
        private static void SetCommon(Tiff tif, int width, int height, string description)
        {
            tif.SetField(TiffTag.IMAGEWIDTH, width);
            tif.SetField(TiffTag.IMAGELENGTH, height);
            tif.SetField(TiffTag.BITSPERSAMPLE, 8);
            tif.SetField(TiffTag.SAMPLESPERPIXEL, 3);
            tif.SetField(TiffTag.PHOTOMETRIC, Photometric.RGB);
            tif.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
            tif.SetField(TiffTag.COMPRESSION, Compression.NONE);
            tif.SetField(TiffTag.IMAGEDESCRIPTION, description);
        }

        private static void WriteTiledLevel(Tiff tif, int width, int height, int downsample, string description)
        {
            SetCommon(tif, width, height, description);
            tif.SetField(TiffTag.TILEWIDTH, TileSize);
            tif.SetField(TiffTag.TILELENGTH, TileSize);
            // One buffer serves every tile, and each pass overwrites all of it.
            var buffer = new byte[TileSize * TileSize * 3];
            // Tiles step by 256 from 0, so 1000 x 700 gives 4 x 3 tiles. Edge tiles are also
            // filled with Pixel values past the image edge, because WriteTile writes the whole
            // buffer.
            for (int ty = 0; ty < height; ty += TileSize)
                for (int tx = 0; tx < width; tx += TileSize)
                {
                    for (int y = 0; y < TileSize; y++)
                        for (int x = 0; x < TileSize; x++)
                        {
                            // The cast widens to long before multiplying by downsample.
                            var (r, g, b) = Pixel((long)(tx + x) * downsample, (long)(ty + y) * downsample);
                            int i = (y * TileSize + x) * 3;
                            buffer[i] = r; buffer[i + 1] = g; buffer[i + 2] = b;
                        }
                    tif.WriteTile(buffer, tx, ty, 0, 0);
                }
            tif.WriteDirectory();
        }

        private static void WriteStripped(Tiff tif, int width, int height, (byte R, byte G, byte B) color, string description)
        {
            SetCommon(tif, width, height, description);
            tif.SetField(TiffTag.ROWSPERSTRIP, height);
            // Both stripped pages carry the reduced-image subfile type; the tiled levels set none.
            tif.SetField(TiffTag.SUBFILETYPE, FileType.REDUCEDIMAGE);
            var row = new byte[width * 3];
            for (int x = 0; x < width; x++) { row[x * 3] = color.R; row[x * 3 + 1] = color.G; row[x * 3 + 2] = color.B; }
            // The same one-colour row is written for every scanline.
            for (int y = 0; y < height; y++) tif.WriteScanline(row, y);
            tif.WriteDirectory();
        }
    }
}
