/*
 * Checks how a slide opened from a generated prilavel file corrects and post-processes tile (0, 0,
 * 0) and its preview, covering colour mode, gamma, brightness, contrast, white enhancement,
 * sharpening, and post-processing settings stored in the file. Open writes a fresh file into this
 * instance's temp directory, inserting any extra XML inside the ExtraInfo element. Each test
 * compares one pixel with a value computed from the known raw tile colour or preview colour. The
 * DisplayState collection keeps these tests from running in parallel with other classes in that
 * collection, since they share static display state. Dispose resets
 * GlobalColorTable.RealColorTable to null before deleting the directory.
 */
using BruTile;
using OpenCvSharp;
using OpenSlideSharp.BruTile;
using OpenSlideSharp.BruTile.ColorCorrection;
using OpenSlideSharp.BruTile.DPTSlide;

namespace Library.Tests
{
    [Collection("DisplayState")]
    public class DptProcessingTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own directory.
        /// Dispose deletes it recursively.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("dptproc").FullName;
        /// <summary>
        /// Raw is the flat colour the generated file gives tile (0, 0) on layer 0. Thumb is the
        /// flat colour the preview is compared against, in OpenCV's BGR order.
        /// </summary>
        private static readonly Vec3b Raw = TestPrilavel.TileColor(0, 0, 0), Thumb = new(200, 100, 50);

        public void Dispose()
        {
            // The table is static, so leaving the Half table set would make Real mode halve the
            // tiles in later tests of the collection.
            GlobalColorTable.RealColorTable = null;
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// The Replace puts extraXml just before the closing ExtraInfo tag, so an empty string
        /// opens the default file. A GUID name keeps the files of one test apart. The cast throws
        /// if Create returns another source type.
        /// </summary>
        private DPTSlideBase Open(string extraXml = "") => (DPTSlideBase)SlideSourceBase.Create(TestPrilavel.Make(
            Path.Combine(_dir, Guid.NewGuid() + ".prilavel"), extraInfoXml: TestPrilavel.DefaultExtraInfo.Replace("</ExtraInfo>", extraXml + "</ExtraInfo>")));

        private static Mat Tile(DPTSlideBase slide) => slide.GetTileMat(new TileInfo { Index = new TileIndex(0, 0, 0) });

        /// <summary>
        /// Clamps the expected value to 0..255 before applying the tolerance, because tile bytes
        /// saturate. For example, an expected 300 becomes 255, giving the range 253..257, which a
        /// byte at 255 meets.
        /// </summary>
        private static void AssertNear(Vec3b actual, Func<int, double> expected, int tolerance = 2)
        {
            for (int c = 0; c < 3; c++)
                Assert.InRange(actual[c], Math.Clamp(expected(c), 0, 255) - tolerance, Math.Clamp(expected(c), 0, 255) + tolerance);
        }

        // Colour: with the file's CCM, Real (and Brilliant, shown as Real) is corrected by the SDK; without colour metadata
        // Real falls back to the global Real table (here: halves every channel); Original stays raw
        [Theory]
        [InlineData(true, SlideSourceBase.ColorMode.Original, 1, 1)]
        [InlineData(true, SlideSourceBase.ColorMode.Real, 1, 0.5)]
        [InlineData(true, SlideSourceBase.ColorMode.Brilliant, 1, 0.5)]
        [InlineData(false, SlideSourceBase.ColorMode.Real, 0.5, 0.5)]
        public void ColorModes_CorrectTilesBySdkOrGlobalTable(bool withCcm, SlideSourceBase.ColorMode mode, double gbFactor, double rFactor)
        {
            // Reached only in Real mode when the file has no CCM, where the Half table halves
            // every channel.
            GlobalColorTable.RealColorTable = ColorProcessingTests.Tables.Value.Half;
            // With this CCM, only channel index 2 (red in BGR) changes. Real and Brilliant
            // therefore expect red × 0.5 and blue and green × 1, while Original stays at × 1
            // throughout.
            using var slide = Open(withCcm ? "<PRILAVEL.CCM>0.5,0,0,0,1,0,0,0,1</PRILAVEL.CCM>" : "");
            slide.Color_Mode = mode;
            using var tile = Tile(slide);
            AssertNear(tile.At<Vec3b>(10, 10), c => Raw[c] * (c == 2 ? rFactor : gbFactor), 1);
        }

        // Gamma: tiles and the preview follow GammaValue, through the SDK when the file has a gamma, in managed code otherwise
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Gamma_MapsTilesAndPreview(bool fileGamma)
        {
            using var slide = Open(fileGamma ? "<PRILAVEL.Gamma>2</PRILAVEL.Gamma>" : "");
            // Native gamma is active right after opening only when the file carries a gamma entry.
            Assert.Equal(fileGamma, slide.ExecGamma && slide.HasNativeGammaCorrection);
            slide.ExecGamma = true;
            // The expected value is 255 × (v / 255)^(1 / 1.5). For example, v = 64 gives 255 ×
            // 0.251^0.667 ≈ 101.
            slide.GammaValue = 1.5;
            using var tile = Tile(slide);
            AssertNear(tile.At<Vec3b>(10, 10), c => 255 * Math.Pow(Raw[c] / 255.0, 1 / 1.5));
            using var preview = slide.GetPreviewImageForCurrentColorMode();
            // The preview gets a wider tolerance of 4.
            AssertNear(preview.At<Vec3b>(15, 20), c => 255 * Math.Pow(Thumb[c] / 255.0, 1 / 1.5), 4);
        }

        // Post-processing of a tile: brightness adds 2.55 per step, contrast scales around mid-grey, white enhancement scales by 1 + s*lum^2,
        // sharpening overshoots an edge (B: 40 | 120 at x = 48) by 80*s on each side
        [Theory]
        [InlineData(nameof(DPTSlideBase.Brightness), 20)]
        [InlineData(nameof(DPTSlideBase.Contrast), 50)]
        [InlineData(nameof(DPTSlideBase.WhiteEnhancement), 100)]
        [InlineData(nameof(DPTSlideBase.Sharpness), 50)]
        public void PostProcessing_ChangesTileByItsRule(string rule, int value)
        {
            using var slide = Open();
            // Sets the property named by rule through reflection. A renamed property makes
            // GetProperty return null and the test fail here.
            typeof(DPTSlideBase).GetProperty(rule)!.SetValue(slide, value);
            var tile = Tile(slide);
            slide.ApplyPostProcessing(ref tile);
            // Luminance on a 0..1 scale from BGR indices: red is index 2 (weight 0.299), green
            // index 1 (0.587), blue index 0 (0.114).
            double lum = (0.299 * Raw[2] + 0.587 * Raw[1] + 0.114 * Raw[0]) / 255;
            // Brightness 20 adds 20 × 2.55 = 51. Contrast 50 scales by 1.5 around 128. White
            // enhancement 100 means s = 1, giving a factor of 1 + lum². Sharpness leaves the flat
            // interior at (10, 10) unchanged.
            Func<int, double> expected = rule switch
            {
                nameof(DPTSlideBase.Brightness) => c => Raw[c] + 51,
                nameof(DPTSlideBase.Contrast) => c => (Raw[c] - 128) * 1.5 + 128,
                nameof(DPTSlideBase.WhiteEnhancement) => c => (int)(Raw[c] * (1 + lum * lum)),
                _ => c => Raw[c],
            };
            AssertNear(tile.At<Vec3b>(10, 10), expected, 1);
            // Sharpness 50 means s = 0.5, so the blue edge 40 | 120 overshoots by 80 × 0.5 = 40 on
            // each side, giving 0 and 160.
            if (rule == nameof(DPTSlideBase.Sharpness))
                Assert.Equal((0, 160), (tile.At<Vec3b>(10, 47)[0], tile.At<Vec3b>(10, 48)[0]));
            tile.Dispose();
        }

        // Post-processing settings stored in the file apply to the preview; manual values replace them until switched back
        [Fact]
        public void FilePostProcessSettings_ApplyToPreview_UntilManualValuesReplaceThem()
        {
            // The file enables post-processing with brightness 20, so the preview expects Thumb +
            // 51.
            using var slide = Open("<PRILAVEL.PostProcessEnabled>1</PRILAVEL.PostProcessEnabled><PRILAVEL.PostProcessBrightness>20</PRILAVEL.PostProcessBrightness>");
            Mat Preview() => slide.GetPreviewImageForCurrentColorMode();
            using (var p = Preview()) AssertNear(p.At<Vec3b>(15, 20), c => Thumb[c] + 51, 4);

            // The manual values (brightness 0, contrast 50) take over entirely, so the file's +51
            // no longer applies.
            slide.UseManualPostProcessParameters = true;
            slide.Brightness = 0;
            slide.Contrast = 50;
            using (var p = Preview()) AssertNear(p.At<Vec3b>(15, 20), c => (Thumb[c] - 128) * 1.5 + 128, 4);

            // Switching back restores the file's brightness without clearing the manual values.
            slide.UseManualPostProcessParameters = false;
            using (var p = Preview()) AssertNear(p.At<Vec3b>(15, 20), c => Thumb[c] + 51, 4);
        }
    }
}
