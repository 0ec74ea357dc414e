using BruTile;
using ColorCorrectionCsharp;
using OpenCvSharp;
using OpenSlideSharp.BruTile;
using OpenSlideSharp.BruTile.ColorCorrection;

namespace Library.Tests
{
    /// <summary>Tests that set the library's global display state (colour tables, super-resolution) run one at a time.</summary>
    [CollectionDefinition("DisplayState", DisableParallelization = true)]
    public class DisplayStateCollection { }

    /// <summary>
    /// GlobalColorTable is static state, so these tests must not run alongside others that set it.
    /// </summary>
    [Collection("DisplayState")]
    public class ColorProcessingTests : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory("colortests").FullName;
        private readonly string _svs;
        // Brilliant-mode table swaps R and B; Real-mode table halves every channel
        internal static readonly Lazy<(ColorCorrection.ColorTable Swap, ColorCorrection.ColorTable Half)> Tables = new(() => (
            GlobalColorTable.CreateColorTable(new[] { 1f, 1f, 1f }, new[] { 1f, 1f, 1f }, new[] { 0f, 0, 1, 0, 1, 0, 1, 0, 0 }, 1f),
            GlobalColorTable.CreateColorTable(new[] { .5f, .5f, .5f }, new[] { 1f, 1f, 1f }, new[] { 1f, 0, 0, 0, 1, 0, 0, 0, 1 }, 1f)));

        public ColorProcessingTests() => _svs = TestSlides.MakeSvs(Path.Combine(_dir, "s.svs"), 600, 400, false);

        public void Dispose()
        {
            // Reset so later tests never see this test's tables.
            GlobalColorTable.BrilliantColorTable = GlobalColorTable.RealColorTable = null;
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Only the index is set. The tile is chosen by index, with no extent.
        /// </summary>
        internal static Mat Tile(SlideSourceBase source, int level = 0) => source.GetTileMat(new TileInfo { Index = new TileIndex(0, 0, level) });

        /// <summary>Each sampled pixel of processed, channel c (BGR), is expected(raw pixel, c) within tolerance.</summary>
        internal static void AssertEach(Mat raw, Mat processed, Func<Vec3b, int, int> expected, int tolerance = 0)
        {
            // A sparse grid rather than every pixel: rows 0, 37, 74, … and columns 0, 41, 82, ….
            for (int y = 0; y < raw.Rows; y += 37)
                for (int x = 0; x < raw.Cols; x += 41)
                {
                    Vec3b a = raw.At<Vec3b>(y, x), b = processed.At<Vec3b>(y, x);
                    for (int c = 0; c < 3; c++)
                        Assert.InRange(b[c], expected(a, c) - tolerance, expected(a, c) + tolerance);
                }
        }

        // real.lut written and read back by LutFile, loaded by GlobalColorTable.InitBrilliant/InitReal, corrects tiles in Brilliant and Real modes
        [Fact]
        public void LutFile_RoundTrips_AndGlobalTablesCorrectTilesByTheLut()
        {
            var lutPath = Path.Combine(_dir, "real.lut");
            LutFile.SaveLut(lutPath);
            var lut = LutFile.LoadLut(lutPath);
            Assert.Equal(("real", 1f), (lut.name, lut.gamma));
            Assert.Equal(new[] { 1.0325f, 1.041f, 1.0583f }, lut.rgbRate);
            Assert.Equal(new[] { 1f, 1f, 1f }, lut.hsvRate);
            Assert.Equal(9, lut.ccm.Length);
            Assert.Equal(1.5359419584274292f, lut.ccm[0]);

            // Cleared first, so the spin waits for tables loaded from this file rather than ones
            // left from earlier.
            GlobalColorTable.BrilliantColorTable = GlobalColorTable.RealColorTable = null;
            GlobalColorTable.InitBrilliant(lutPath);
            GlobalColorTable.InitReal(lutPath);
            // The Init calls are followed by a wait of up to 60 s for both tables to appear.
            SpinWait.SpinUntil(() => GlobalColorTable.BrilliantColorTable != null && GlobalColorTable.RealColorTable != null, 60000);

            // The reference tile comes from a separate source in the default mode.
            using var raw = Tile(new OpenSlideBase(_svs, false));
            foreach (var mode in new[] { SlideSourceBase.ColorMode.Brilliant, SlideSourceBase.ColorMode.Real })
            {
                using var source = new OpenSlideBase(_svs, false) { Color_Mode = mode };
                using var tile = Tile(source);
                // output channel k of RGB = (ccm row k . (R, G, B)) * rgbRate[k], clamped; BGR channel c is RGB channel 2 - c
                AssertEach(raw, tile, (p, c) => (int)Math.Clamp(
                    (lut.ccm[(2 - c) * 3] * p[2] + lut.ccm[(2 - c) * 3 + 1] * p[1] + lut.ccm[(2 - c) * 3 + 2] * p[0]) * lut.rgbRate[2 - c], 0, 255), 1);
            }
        }

        // Original shows raw pixels, Brilliant the global table, Real the global Real table; a colour-corrected slide is left alone
        [Theory]
        [InlineData(SlideSourceBase.ColorMode.Original, false, "raw")]
        [InlineData(SlideSourceBase.ColorMode.Brilliant, false, "swap")]
        [InlineData(SlideSourceBase.ColorMode.Real, false, "half")]
        [InlineData(SlideSourceBase.ColorMode.Real, true, "raw")]
        public void ColorModes_ApplyTheirTable(SlideSourceBase.ColorMode mode, bool colorCorrected, string expected)
        {
            (GlobalColorTable.BrilliantColorTable, GlobalColorTable.RealColorTable) = Tables.Value;
            using var raw = Tile(new OpenSlideBase(_svs, false));
            using var source = new OpenSlideBase(_svs, false) { Color_Mode = mode, ColorCorrected = colorCorrected };
            // Only a mode whose table actually applies needs processing. A colour-corrected slide
            // reports false.
            Assert.Equal(expected != "raw", source.NeedProcessImage());
            using var tile = Tile(source);
            // Swap puts p[2 - c] in channel c. Half uses integer division, so 255 becomes 127.
            AssertEach(raw, tile, (p, c) => expected == "swap" ? p[2 - c] : expected == "half" ? p[c] / 2 : p[c]);
        }

        // Rgb2Hsv then its inverse Hsv2Rgb (unit rates) gives each colour back, whichever channel is the largest
        [Theory]
        [InlineData(0, 255, 0)]
        [InlineData(0, 0, 255)]
        [InlineData(255, 0, 128)]
        public void Rgb2Hsv_Hsv2Rgb_RoundTrip(byte r, byte g, byte b)
        {
            float[] ones = { 1f, 1f, 1f };
            ColorCorrection.Rgb2Hsv(new[] { r, g, b }, ones, out var hsv);
            ColorCorrection.Hsv2Rgb(hsv, ones, out var rgb);
            // Float HSV conversion may be off by one step per channel.
            Assert.Equal(new[] { r, g, b }, rgb, (x, y) => Math.Abs(x - y) <= 1);
        }

        // Gamma follows GammaValue (table rebuilt when the value changes), contrast/brightness is v*Alpha/100 + Beta-100
        [Fact]
        public void GammaAndContrast_MapEveryChannelByTheirFormula()
        {
            using var raw = Tile(new OpenSlideBase(_svs, false));
            using var source = new OpenSlideBase(_svs, false) { ExecGamma = true, GammaValue = 2.0 };
            // The table is built for 2.0 first. The 0.5 pass then shows that changing GammaValue
            // rebuilds it.
            source.UpdateGammaLookUpTable();
            foreach (var gamma in new[] { 2.0, 0.5 })
            {
                source.GammaValue = gamma;
                var table = ColorCorrection.GammaTableInit((float)gamma);
                using var tile = Tile(source);
                AssertEach(raw, tile, (p, c) => table[p[c]]);
            }

            source.ExecGamma = false;
            source.ExecAB = true;
            source.Alpha = 150;
            source.Beta = 120;
            using var ab = Tile(source);
            // Alpha 150 scales by 1.5 and Beta 120 adds 20. Example: 200*1.5+20 = 320, clamped to
            // 255. Inputs are never negative, so only the top needs clamping.
            AssertEach(raw, ab, (p, c) => Math.Min(255, (int)Math.Round(p[c] * 1.5 + 20)), 1);
        }

        // CLAHE equalises lightness (Lab L), leaving a and b nearly as they were
        [Fact]
        public void Clahe_ChangesLightnessOnly()
        {
            using var raw = Tile(new OpenSlideBase(_svs, false));
            using var source = new OpenSlideBase(_svs, false) { ExecClahe = true, ClipLimit = 4, TilesGridSize = 4 };
            using var tile = Tile(source);
            using Mat labRaw = raw.CvtColor(ColorConversionCodes.BGR2Lab), labTile = tile.CvtColor(ColorConversionCodes.BGR2Lab);
            // Mean absolute difference per pixel in one Lab channel: 0 is L, 1 is a, 2 is b.
            double MeanDiff(int c) => Cv2.Norm(labRaw.ExtractChannel(c), labTile.ExtractChannel(c), NormTypes.L1) / raw.Total();
            Assert.True(MeanDiff(0) > 10);
            // a and b each move less than a quarter of L's change.
            Assert.True(MeanDiff(1) < MeanDiff(0) / 4 && MeanDiff(2) < MeanDiff(0) / 4);
        }
    }
}
