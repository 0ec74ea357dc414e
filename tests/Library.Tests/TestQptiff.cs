using BitMiracle.LibTiff.Classic;

namespace Library.Tests
{
    /// <summary>
    /// Writes a small QPTIFF in the layout QptiffSlideBase reads through OpenSlide (level 0, then channel levels in
    /// groups of three): IFD 0 a tiled RGB full-resolution image, then one tiled IFD per fluorescence channel
    /// (grey ChannelValue(i) in all three samples: OpenSlide 3.4.1 misreads one-sample levels beside RGB ones;
    /// marked reduced-image so OpenSlide lists it as a level), then a stripped half-size ReducedResolution page
    /// (no channel: a level of QptiffSlide, not of OpenSlide), then stripped Thumbnail, Overview and Label images,
    /// each IFD with a PerkinElmer-QPI-ImageDescription XML naming its ImageType.
    /// </summary>
    public static class TestQptiff
    {
        /// <summary>
        /// Width 302 with 256 px tiles gives a second, partly filled tile column starting at x =
        /// 256.
        /// </summary>
        public const int Width = 302, Height = 200; // 302 px at 0.4 µm/px: the edge tile's width computes as 301.999...
        public const double Mpp = 0.4;
        public static readonly string[] Channels = { "DAPI", "FITC", "CY5" };

        /// <summary>
        /// Channel i is grey 50, 100, 150 for i = 0, 1, 2, which differs from the RGB level (200,
        /// 100, 100) and the reduced page (30).
        /// </summary>
        public static byte ChannelValue(int i) => (byte)(50 * (i + 1));

        private static string Desc(string type, string more = "") =>
            $"<?xml version=\"1.0\" encoding=\"utf-8\"?><PerkinElmer-QPI-ImageDescription><DescriptionVersion>2</DescriptionVersion>" +
            $"<ImageType>{type}</ImageType>{more}</PerkinElmer-QPI-ImageDescription>";

        public static string Make(string path, bool withLabel = true)
        {
            using var tif = Tiff.Open(path, "w");
            // Only this IFD carries an Objective, so Write leaves it as the only page not marked
            // reduced-image.
            Write(tif, Width, Height, 3, true, (x, y, s) => (byte)(s == 0 ? 200 : 100), Desc("FullResolution", "<Objective>20x</Objective>"));
            for (int c = 0; c < Channels.Length; c++)
            {
                // The lambda captures this per-iteration copy rather than the shared loop
                // variable.
                int i = c;
                var color = i == 0 ? "0,0,255" : i == 1 ? "0,255,0" : "255,0,0";
                Write(tif, Width, Height, 3, true, (x, y, s) => ChannelValue(i),
                    Desc("FullResolution", $"<Name>{Channels[i]}</Name><Color>{color}</Color><Responsivity><Band/></Responsivity><MPP>{Mpp}</MPP>"));
            }
            // Integer halves: 151 x 100.
            Write(tif, Width / 2, Height / 2, 3, false, (x, y, s) => 30, Desc("ReducedResolution"));
            Write(tif, 60, 40, 3, false, (x, y, s) => (byte)(s == 1 ? 255 : 0), Desc("Thumbnail"));
            Write(tif, 80, 30, 3, false, (x, y, s) => (byte)(s == 2 ? 255 : 0), Desc("Overview"));
            if (withLabel)
                Write(tif, 40, 40, 3, false, (x, y, s) => (byte)(s == 0 ? 255 : 0), Desc("Label"));
            return path;
        }

        private static void Write(Tiff tif, int width, int height, int spp, bool tiled, Func<int, int, int, byte> value, string desc)
        {
            tif.SetField(TiffTag.IMAGEWIDTH, width);
            tif.SetField(TiffTag.IMAGELENGTH, height);
            tif.SetField(TiffTag.BITSPERSAMPLE, 8);
            tif.SetField(TiffTag.SAMPLESPERPIXEL, spp);
            tif.SetField(TiffTag.PHOTOMETRIC, spp == 3 ? Photometric.RGB : Photometric.MINISBLACK);
            tif.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
            tif.SetField(TiffTag.COMPRESSION, Compression.NONE);
            tif.SetField(TiffTag.IMAGEDESCRIPTION, desc);
            // Every page without an Objective, channel levels included, is marked reduced-image.
            if (!desc.Contains("<Objective>")) tif.SetField(TiffTag.SUBFILETYPE, FileType.REDUCEDIMAGE);
            // A stripped image is one strip as large as the image, so the loops below run once.
            int tw = tiled ? 256 : width, th = tiled ? 256 : height;
            if (tiled) { tif.SetField(TiffTag.TILEWIDTH, tw); tif.SetField(TiffTag.TILELENGTH, th); }
            else tif.SetField(TiffTag.ROWSPERSTRIP, height);
            for (int ty = 0; ty < height; ty += th)
                for (int tx = 0; tx < width; tx += tw)
                {
                    // The buffer always covers a whole tile, so on edge tiles it also fills pixels
                    // past the image.
                    var buf = new byte[tw * th * spp];
                    for (int i = 0; i < buf.Length; i++)
                        buf[i] = value(tx + i / spp % tw, ty + i / spp / tw, i % spp);
                    if (tiled) tif.WriteTile(buf, tx, ty, 0, 0);
                    else for (int y = 0; y < height; y++) tif.WriteScanline(buf[(y * width * spp)..((y + 1) * width * spp)], y);
                }
            // This closes the IFD, so IFDs appear in the order Write is called.
            tif.WriteDirectory();
        }
    }
}
