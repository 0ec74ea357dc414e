/*
 * Checks opening generated prilavel files through SlideSourceBase.Create. It covers header and
 * ExtraInfo values, the stitching of single images into tiles, region reads on layers 0 and 1,
 * associated images, z-plane selection, the tile end-index calculation, and a timed raw read whose
 * colour correction is applied in a separate call. Every test makes its file in this instance's
 * temp directory. Pixels are compared with TestPrilavel.TileColor(row, column, z-plane), allowing
 * ±3 per channel.
 */
using BruTile;
using OpenCvSharp;
using OpenSlideSharp.BruTile;
using OpenSlideSharp.BruTile.DPTSlide;

namespace Library.Tests
{
    public class PrilavelTests : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory("prilavel").FullName;

        public void Dispose() => Directory.Delete(_dir, true);

        /// <summary>
        /// Allows ±3 per channel. An expected 0 gives the range -3..3, which a byte meets only at
        /// 0..3.
        /// </summary>
        private static void AssertNear(Vec3b expected, Vec3b actual)
        {
            for (int i = 0; i < 3; i++)
                Assert.InRange(actual[i], expected[i] - 3, expected[i] + 3);
        }

        // Open through Create, header and ExtraInfo, a tile, regions of layers 0 and 1, label/macro/preview
        [Fact]
        public void Create_OpensPrilavelWithSchemaTilesRegionsAndAssociatedImages()
        {
            var path = TestPrilavel.Make(Path.Combine(_dir, "a.prilavel"));
            using var source = (SlideSourceBase)SlideSourceBase.Create(path);

            var slide = Assert.IsType<DPTSlideBase>(source);
            // The slide is 112 × 64 pixels on layer 0.
            Assert.Equal((112, 64), (slide.WSIWidth, slide.WSIHeight));
            Assert.Equal(new Extent(0, -64 * TestPrilavel.Mpp, 112 * TestPrilavel.Mpp, 0), source.Schema.Extent);
            // Layer 1 is 4 times smaller than layer 0.
            Assert.Equal(4 * TestPrilavel.Mpp, source.Schema.Resolutions[1].UnitsPerPixel);
            Assert.Equal("40", source.ExternInfo["PRILAVEL.AppMag"]);
            // A file made without a z range has a single plane.
            Assert.Equal(1, slide.DptFile.ZStacks);

            // tile (0,0) of level 0: the two stitched single images (the second wins the overlap), then padding
            using var tile = source.GetTileMat(new TileInfo { Index = new TileIndex(0, 0, 0) });
            // The tile keeps its full 2048 × 2048 size even though the slide is only 112 × 64, so
            // most of it is padding.
            Assert.Equal(new Size(2048, 2048), tile.Size());
            AssertNear(TestPrilavel.TileColor(0, 0, 0), tile.At<Vec3b>(10, 47));
            // Columns 47 and 48 lie on either side of the seam: 47 still belongs to the first
            // single image, and 48 to the second, which overwrites the overlap.
            AssertNear(TestPrilavel.TileColor(0, 1, 0), tile.At<Vec3b>(10, 48));
            // Column 112 is the first column past the slide's width and holds padding of 254.
            Assert.Equal(new Vec3b(254, 254, 254), tile.At<Vec3b>(10, 112));
            Assert.Equal(tile.Size(), Cv2.ImDecode(source.GetTile(new TileInfo { Index = new TileIndex(0, 0, 0) }), ImreadModes.Color).Size());

            // A region at x = 40 that asks for 40 × 100 comes back 40 × 64, clipped to the slide's
            // height. Its local column 7 is slide column 47, and column 8 is slide column 48.
            using var region = slide.ReadRegion(40, 0, 40, 100, 0, out int w, out int h);
            Assert.Equal((40, 64), (w, h));
            AssertNear(TestPrilavel.TileColor(0, 0, 0), region.At<Vec3b>(63, 7));
            AssertNear(TestPrilavel.TileColor(0, 1, 0), region.At<Vec3b>(0, 8));
            // On layer 1 the slide is 112 / 4 = 28 by 64 / 4 = 16, so the 100 × 100 request is
            // clipped to that size. Column 27 corresponds to level-0 column 108, inside the second
            // image.
            using var layer1 = slide.ReadRegion(0, 0, 100, 100, 1, out w, out h);
            Assert.Equal((28, 16), (w, h));
            AssertNear(TestPrilavel.TileColor(0, 1, 0), layer1.At<Vec3b>(5, 27));

            var images = source.GetExternImages();
            Assert.Equal(new Size(40, 30), images["preview"].Size());
            AssertNear(new Vec3b(200, 100, 50), images["preview"].At<Vec3b>(15, 20));
            AssertNear(new Vec3b(255, 0, 0), images["macro"].At<Vec3b>(10, 30));
            AssertNear(new Vec3b(0, 0, 255), images["label"].At<Vec3b>(10, 10));
        }

        // Z-stacks are chosen by CurZValue from StartZ..EndZ; a z outside them is refused by the SDK
        [Fact]
        public void CurZValue_SelectsTheZPlane_AndOutOfRangeZThrows()
        {
            // StartZ -1 and EndZ 1 give three planes.
            var path = TestPrilavel.Make(Path.Combine(_dir, "z.prilavel"), startZ: -1, endZ: 1);
            using var slide = (DPTSlideBase)SlideSourceBase.Create(path);
            Assert.Equal((-1, 1, 3), ((int)slide.DptFile.StartZ, (int)slide.DptFile.EndZ, slide.DptFile.ZStacks));

            // Plane index is z minus StartZ, so z = 1 reads plane 1 - (-1) = 2.
            slide.CurZValue = 1;
            using var tile = slide.GetTileMat(new TileInfo { Index = new TileIndex(0, 0, 0) });
            AssertNear(TestPrilavel.TileColor(0, 0, 2), tile.At<Vec3b>(5, 5));

            // z = 2 lies past EndZ = 1, so reading throws.
            slide.CurZValue = 2;
            var ex = Assert.Throws<InvalidOperationException>(() => slide.GetTileMat(new TileInfo { Index = new TileIndex(0, 0, 0) }));
            Assert.Contains("z value is out of range", ex.Message);
        }

        // Tile ranges: on layer 1 (4x smaller) the last single-image index of a position is that of layer 0 at 4x the
        // position, inside and near the slide's edge
        [Theory]
        [InlineData(1000)]
        [InlineData(1010)]
        public void CalculateEndIndex_ScalesTheOverlapWithTheLayer(int position)
        {
            // A layer-0 position is 4 times the layer-1 position: 1000 maps to 4000, and 1010 to
            // 4040, which is near 4096. Both layers must give the same end index.
            Assert.Equal(DPTSlideBase.CalculateEndIndex(1024, 64, 4 * position, 4096, 0), DPTSlideBase.CalculateEndIndex(1024, 64, position, 4096, 1));
        }

        // 003's conversion path: the timed read gives uncorrected pixels, ApplyPrilavelColorCorrection applies the file's CCM and gamma once
        [Fact]
        public void TimedReadRegion_IsRaw_AndApplyPrilavelColorCorrectionUsesTheFilesCcmAndGamma()
        {
            // The CCM halves the red channel and the gamma is 2, so both corrections are visible
            // in one pixel.
            var xml = TestPrilavel.DefaultExtraInfo.Replace("</ExtraInfo>",
                "<PRILAVEL.CCM>0.5,0,0,0,1,0,0,0,1</PRILAVEL.CCM><PRILAVEL.Gamma>2</PRILAVEL.Gamma></ExtraInfo>");
            var path = TestPrilavel.Make(Path.Combine(_dir, "cc.prilavel"), extraInfoXml: xml);
            using var slide = (DPTSlideBase)SlideSourceBase.Create(path);
            // With both values present, the file's own correction is used rather than the legacy
            // one.
            Assert.False(slide.ShouldUseLegacyColorCorrection);
            Assert.True(slide.HasPrilavelColorCorrection && slide.HasPrilavelGammaCorrection);

            var timing = new Timing();
            // The read with a timing object returns uncorrected pixels and fills RawLoadMs.
            using var raw = slide.ReadRegion(0, 0, 8, 8, 0, out _, out _, 0, timing);
            var c = TestPrilavel.TileColor(0, 0, 0);
            AssertNear(c, raw.At<Vec3b>(4, 4));
            Assert.True(timing.RawLoadMs > 0);

            // Corrects the Mat in place.
            slide.ApplyPrilavelColorCorrection(raw);
            // Gamma 2 is applied as an exponent of 1/2. For example, 64 gives 255 × √0.251 ≈ 128.
            // Red is halved before the gamma, so the CCM comes first.
            static byte G(double v) => (byte)Math.Round(255 * Math.Pow(v / 255, 0.5));
            AssertNear(new Vec3b(G(c.Item0), G(c.Item1), G(c.Item2 * 0.5)), raw.At<Vec3b>(4, 4));
        }

        /// <summary>
        /// The smallest IReadRegionTimingResult that can receive the timings ReadRegion reports.
        /// </summary>
        private sealed class Timing : IReadRegionTimingResult
        {
            public double PrepMs { get; set; }
            public double RawLoadMs { get; set; }
        }
    }
}
