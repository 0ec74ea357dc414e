using System.Globalization;
using BruTile;
using OpenCvSharp;
using OpenSlideSharp.BruTile;
using OpenSlideSharp.BruTile.QptiffSlide;

namespace Library.Tests
{
    public class QptiffTests : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory("qptiff").FullName;

        public void Dispose() => Directory.Delete(_dir, true);

        /// <summary>
        /// Builds the tile's extent in units with y pointing up. Row r spans -(r+1)h to -rh, so
        /// tile (0, 0) is (0, -h, w, 0).
        /// </summary>
        private static TileInfo Tile(ISlideSource source, int level, int col, int row)
        {
            var r = source.Schema.Resolutions[level];
            double w = r.TileWidth * r.UnitsPerPixel, h = r.TileHeight * r.UnitsPerPixel;
            return new TileInfo { Index = new TileIndex(col, row, level), Extent = new Extent(col * w, -(row + 1) * h, (col + 1) * w, -row * h) };
        }

        // Open through Create, header and channels, a level-0 tile of one channel, fused channels, label/macro/preview
        [Fact]
        public void Create_OpensQptiffWithChannelsTilesFusionAndAssociatedImages()
        {
            var path = TestQptiff.Make(Path.Combine(_dir, "a.qptiff"));
            using var source = (SlideSourceBase)SlideSourceBase.Create(path);

            var slide = Assert.IsType<QptiffSlideBase>(source);
            Assert.Equal(20, slide.Mag);
            Assert.Equal(TestQptiff.Mpp, source.MinUnitsPerPixel);
            Assert.Equal(new Extent(0, -TestQptiff.Height * TestQptiff.Mpp, TestQptiff.Width * TestQptiff.Mpp, 0), source.Schema.Extent);
            var channels = slide.QptiffSlide.GetChannelInfo();
            Assert.Equal(TestQptiff.Channels, channels.ChannelNames);
            Assert.Equal(new[] { "#0000FF", "#00FF00", "#FF0000" }, channels.ChannelColors);
            Assert.Equal(3, slide.QptiffSlide.GetFluorescenceInfo().C.Count);

            // one channel at full resolution (level 0): its grey values up to the last column and row, white beyond the slide
            slide.SetChannelState(false, new[] { "FITC" });
            using var tile = source.GetTileMat(Tile(source, 0, 0, 0));
            Assert.Equal(new Size(2048, 2048), tile.Size());
            // FITC is channel index 1.
            byte v = TestQptiff.ChannelValue(1);
            Assert.Equal(new Vec3b(v, v, v), tile.At<Vec3b>(TestQptiff.Height - 1, TestQptiff.Width - 1));
            // One pixel past the slide's last row and column is white. This needs Width and Height
            // below 2048.
            Assert.Equal(new Vec3b(255, 255, 255), tile.At<Vec3b>(TestQptiff.Height, TestQptiff.Width));
            Assert.Equal(tile.Size(), Cv2.ImDecode(source.GetTile(Tile(source, 0, 0, 0)), ImreadModes.Color).Size());

            // fusion: each channel's grey goes into the plane of its index, in the order the code merges them
            slide.SetChannelState(true, new[] { "DAPI", "CY5" });
            using var fused = slide.ReadRegion(10, 10, 20, 20);
            Assert.Equal(new Vec3b(TestQptiff.ChannelValue(0), 0, TestQptiff.ChannelValue(2)), fused.At<Vec3b>(5, 5));
            using var fusedTile = source.GetTileMat(Tile(source, 0, 0, 0));
            Assert.Equal(new Vec3b(TestQptiff.ChannelValue(0), 0, TestQptiff.ChannelValue(2)), fusedTile.At<Vec3b>(100, 100));

            var images = source.GetExternImages();
            Assert.Equal(new Size(40, 40), images["label"].Size());
            Assert.Equal(new Vec3b(0, 0, 255), images["label"].At<Vec3b>(5, 5));
            Assert.Equal(new Vec3b(255, 0, 0), images["macro"].At<Vec3b>(5, 5));
            Assert.Equal(new Size(60, 40), images["preview"].Size());
            Assert.Equal(new Vec3b(0, 255, 0), images["preview"].At<Vec3b>(5, 5));
        }

        // Fluorescence channels in the managed reader: each channel comes from its own page (IFD 0 is brightfield),
        // at the size of the level asked for (the last level is the half-size page)
        [Fact]
        public void FluorescenceChannels_ReadTheirOwnPages_AtTheAskedLevel()
        {
            // Opened directly, not through SlideSourceBase.Create.
            using var slide = new QptiffSlide(TestQptiff.Make(Path.Combine(_dir, "f.qptiff")));
            byte v = TestQptiff.ChannelValue(1);
            using (var fitc = slide.Read(size: (10, 10), C: "FITC"))
                Assert.Equal(new Vec3b(v, v, v), fitc.At<Vec3b>(5, 5));
            // The same channel fetched by index gives the same grey as fetching it by name.
            using (var channel = slide.GetFluorescenceChannel(0, 1))
                Assert.Equal(new Vec3b(v, v, v), channel.At<Vec3b>(5, 5));

            using var blend = slide.GetFluorescenceMultiChannel(slide.LevelCount - 1, new[] { 0, 2 });
            Assert.Equal(new Size(TestQptiff.Width / 2, TestQptiff.Height / 2), blend.Size());
            Assert.Equal(new Vec3b(TestQptiff.ChannelValue(0), 0, TestQptiff.ChannelValue(2)), blend.At<Vec3b>(5, 5));
        }

        // the MPP in a page's description is written with a decimal point; a locale with a decimal comma (de-DE) reads it the same
        [Fact]
        public void Mpp_IsReadAlikeUnderADecimalCommaLocale()
        {
            var path = TestQptiff.Make(Path.Combine(_dir, "de.qptiff"));
            // The culture is process-visible state, so it is restored in finally even when the
            // assertion fails.
            var culture = CultureInfo.CurrentCulture;
            // de-DE uses a decimal comma, so culture-dependent parsing would misread the MPP.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                using var slide = new QptiffSlide(path);
                Assert.Equal(TestQptiff.Mpp, slide.Mpp);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        // a qptiff without a label image: the reader's error code is checked, the other images still come
        [Fact]
        public void GetExternImages_WithoutLabel_SkipsItInsteadOfFailing()
        {
            // withLabel: false writes no label page.
            var path = TestQptiff.Make(Path.Combine(_dir, "nolabel.qptiff"), withLabel: false);
            using var source = (SlideSourceBase)SlideSourceBase.Create(path);
            var images = source.GetExternImages();
            Assert.False(images.ContainsKey("label"));
            Assert.True(images.ContainsKey("macro") && images.ContainsKey("preview"));
        }
    }
}
