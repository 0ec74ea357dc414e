/*
 * Checks the OpenSlide-backed source against SVS files that TestSlides writes into this instance's
 * temp directory. TestSlides.Pixel gives the RGB colour of any level-0 coordinate, so the tests
 * can predict pixels of tiles, regions and slices by mapping their positions back to level 0.
 * AssertBgr does that comparison in OpenCV's BGR order. The tests cover the schema, tiles,
 * regions, associated images, downsampled slices, and the error path of Create.
 */
using BruTile;
using OpenCvSharp;
using OpenSlideSharp;
using OpenSlideSharp.BruTile;

namespace Library.Tests
{
    public class OpenSlideSourceTests : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory("libtests").FullName;

        public void Dispose() => Directory.Delete(_dir, true);

        /// <summary>
        /// (x, y) is the position in the Mat, and (level0X, level0Y) is the slide coordinate whose
        /// colour is expected there. Mat.At takes the row first.
        /// </summary>
        private static void AssertBgr(Mat mat, int x, int y, long level0X, long level0Y)
        {
            var (r, g, b) = TestSlides.Pixel(level0X, level0Y);
            Assert.Equal(new Vec3b(b, g, r), mat.At<Vec3b>(y, x));
        }

        // Open by path through Create, schema, a tile, a region, label and macro
        [Fact]
        public void Create_OpensSvsWithSchemaTilesRegionsAndAssociatedImages()
        {
            var path = TestSlides.MakeSvs(Path.Combine(_dir, "slide.svs"));
            using var source = (SlideSourceBase)SlideSourceBase.Create(path);

            var slide = Assert.IsType<OpenSlideBase>(source);
            Assert.Equal(TestSlides.Mpp, source.MinUnitsPerPixel);
            // The slide is 1000 × 700 level-0 pixels. y runs from 0 down to negative values, so
            // the extent's minimum y is -700 × Mpp.
            Assert.Equal(new Extent(0, -700 * TestSlides.Mpp, 1000 * TestSlides.Mpp, 0), source.Schema.Extent);
            Assert.Equal(2, source.Schema.Resolutions.Count);
            // Level 1 has half the resolution of level 0.
            Assert.Equal(2 * TestSlides.Mpp, source.Schema.Resolutions[1].UnitsPerPixel);
            Assert.Equal("20", source.ExternInfo["aperio.AppMag"]);

            // level-0 tile (col 1, row 1): the slide's edge is inside it, the rest is white
            var res0 = source.Schema.Resolutions[0];
            // Tile (1, 1) on level 0 starts at level-0 pixel (TileWidth, TileHeight), which is why
            // pixel (0, 0) of the tile is checked against that slide coordinate.
            var tileInfo = new TileInfo { Index = new TileIndex(1, 1, 0) };
            using var tile = source.GetTileMat(tileInfo);
            Assert.Equal(new Size(res0.TileWidth, res0.TileHeight), tile.Size());
            AssertBgr(tile, 0, 0, res0.TileWidth, res0.TileHeight);
            // The slide's last pixel (999, 699) lies at tile position (999 - TileWidth, 699 -
            // TileHeight).
            AssertBgr(tile, 1000 - res0.TileWidth - 1, 700 - res0.TileHeight - 1, 999, 699);
            // The tile's bottom-right corner lies past the slide, where the tile is padded with
            // white.
            Assert.Equal(new Vec3b(255, 255, 255), tile.At<Vec3b>(res0.TileHeight - 1, res0.TileWidth - 1));
            // GetTile returns encoded bytes, and decoding them must give the same size as
            // GetTileMat.
            using var jpeg = Cv2.ImDecode(source.GetTile(tileInfo), ImreadModes.Color); // the schema's jpg, as the tile layer decodes it
            Assert.Equal(tile.Size(), jpeg.Size());

            // region of level 1 at level-0 position (300, 200): BGRA of the level-1 pixels
            var bgra = slide.ReadRegion(1, 300, 200, 40, 30);
            // FromPixelData takes rows first, so 30 rows by 40 columns of 4 bytes each.
            using var region = Mat.FromPixelData(30, 40, MatType.CV_8UC4, bgra);
            var (r, g, b) = TestSlides.Pixel(300 + 2 * 39, 200 + 2 * 29);
            Assert.Equal(new Vec4b(b, g, r, 255), region.At<Vec4b>(29, 39));

            var images = source.GetExternImages();
            // The label is checked for red and the macro for blue, in BGR.
            Assert.Equal(new Size(200, 100), images["label"].Size());
            Assert.Equal(new Vec3b(0, 0, 255), images["label"].At<Vec3b>(50, 100));
            Assert.Equal(new Vec3b(255, 0, 0), images["macro"].At<Vec3b>(50, 150));
            Assert.True(images.ContainsKey("preview"));
        }

        // A downsampled slice of the pyramid
        [Fact]
        public void GetSlice_ReturnsTheAskedSizeWithThePyramidsPixels()
        {
            var path = TestSlides.MakeSvs(Path.Combine(_dir, "slice.svs"), withLabelAndMacro: false);
            using var source = SlideSourceBase.Create(path);

            // At 4 × Mpp per pixel, the 1000 × 700 slide becomes 250 × 175.
            var upp = 4 * TestSlides.Mpp;
            using var whole = source.GetSlice(new SliceInfo { Extent = source.Schema.Extent, Resolution = upp });
            Assert.Equal(new Size(250, 175), whole.Size());
            // Slice pixel (62, 37) maps to level-0 (248, 148). Only red and green are compared:
            // Item2 and Item1 in BGR.
            var (r, g, _) = TestSlides.Pixel(4 * 62, 4 * 37);
            var px = whole.At<Vec3b>(37, 62);
            Assert.Equal((r, g), (px.Item2, px.Item1));

            // a part of the slide: level-0 pixels (600..800, 200..400) at 1/4
            var part = new Extent(600 * TestSlides.Mpp, -400 * TestSlides.Mpp, 800 * TestSlides.Mpp, -200 * TestSlides.Mpp);
            using var slice = source.GetSlice(new SliceInfo { Extent = part, Resolution = upp });
            Assert.Equal(new Size(50, 50), slice.Size());
            (r, g, _) = TestSlides.Pixel(600 + 4 * 12, 200 + 4 * 12);
            px = slice.At<Vec3b>(12, 12);
            Assert.Equal((r, g), (px.Item2, px.Item1));
            (r, g, _) = TestSlides.Pixel(600 + 4 * 37, 200 + 4 * 37);
            px = slice.At<Vec3b>(37, 37);
            Assert.Equal((r, g), (px.Item2, px.Item1));
        }

        // error path: no such file, and a file that is no slide
        [Fact]
        public void Create_RaisesOpenSlideExceptionForMissingFileOrNoSlide()
        {
            // A missing path and a file with the .svs name but text content both raise
            // OpenSlideException.
            Assert.Throws<OpenSlideException>(() => SlideSourceBase.Create(Path.Combine(_dir, "missing.svs")));
            var text = Path.Combine(_dir, "notes.svs");
            File.WriteAllText(text, "not a slide");
            Assert.Throws<OpenSlideException>(() => SlideSourceBase.Create(text));
        }
    }
}
