/*
 * Checks DICOM slide reading on files written by TestDicom into a per-test temp directory. The
 * main test writes three pyramid levels and thumbnail, label and macro images, then opens the
 * levels through DICOMSlideBase. It checks extents derived from pixel spacing, metadata, tiles,
 * regions across tile borders, and associated images. It then opens renamed copies through
 * SlideSourceBase.Create, which has to find the sibling levels itself. The smaller tests check the
 * pixel-data size calculation and the refusal of non-DICOM and single-frame input.
 */
using BruTile;
using OpenCvSharp;
using OpenSlideSharp.BruTile;
using OpenSlideSharp.BruTile.DICOMSlide;
using OpenSlideSharp.BruTile.DICOMSlide.Models;

namespace Library.Tests
{
    public class DicomTests : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory("dicom").FullName;

        public void Dispose() => Directory.Delete(_dir, true);

        /// <summary>
        /// A tolerance of ±3 per channel absorbs small differences on the JPEG-encoded levels.
        /// </summary>
        private static void AssertNear(Vec3b expected, Vec3b actual)
        {
            for (int i = 0; i < 3; i++)
                Assert.InRange(actual[i], expected[i] - 3, expected[i] + 3);
        }

        /// <summary>
        /// Scalar values follow the Mat's channel order, so c is given as BGR.
        /// </summary>
        private static Mat Flat(int w, int h, Vec3b c) => new(h, w, MatType.CV_8UC3, new Scalar(c.Item0, c.Item1, c.Item2));

        /// <summary>
        /// tw is one tile's width in world units; for example, col 1 spans tw to 2tw in x and -tw
        /// to 0 in y, covering row 0.
        /// </summary>
        private static TileInfo Tile(SlideSourceBase slide, int level, int col)
        {
            var res = slide.Schema.Resolutions[level];
            double tw = res.TileWidth * res.UnitsPerPixel;
            return new TileInfo { Index = new TileIndex(col, 0, level), Extent = new Extent(col * tw, -tw, (col + 1) * tw, 0) };
        }

        // Level files named as in a DICOM folder (L0.dcm: native RGB frames; L1, L2: JPEG) opened as the viewer
        // opens the folder: schema and metadata, tiles at every level, regions of layers 0 and 1, thumbnail/label/macro
        // from sibling files; then x_L0.dcm opened through Create, which takes x_L1/x_L2 beside it
        [Fact]
        public void DicomSlide_OpensLevelsWithSchemaTilesRegionsAndAssociatedImages()
        {
            // Level sizes shrink about fourfold per level: 150/4 = 37.5 gives 38, and 200/16 =
            // 12.5 and 150/16 ≈ 9.4 give 13 and 10.
            var l0 = TestDicom.MakeLevel(Path.Combine(_dir, "L0.dcm"), 200, 150, 64, 0, native: true);
            var l1 = TestDicom.MakeLevel(Path.Combine(_dir, "L1.dcm"), 50, 38, 64, 1);
            var l2 = TestDicom.MakeLevel(Path.Combine(_dir, "L2.dcm"), 13, 10, 64, 2);
            // The thumbnail is expected back under the key "preview".
            TestDicom.MakeImage(Path.Combine(_dir, "thumbnail.dcm"), Flat(300, 200, new Vec3b(200, 150, 100)));
            TestDicom.MakeImage(Path.Combine(_dir, "label.dcm"), Flat(200, 200, new Vec3b(0, 0, 255)));
            TestDicom.MakeImage(Path.Combine(_dir, "macro.dcm"), Flat(300, 100, new Vec3b(10, 40, 200)), native: true);

            using var slide = new DICOMSlideBase(l0, l1, l2, useDICOMProperties: false);
            // Pixel spacing is in millimetres, so multiplying by 1000 gives micrometres per pixel.
            double mpp = TestDicom.PixelSpacingMm * 1000;
            Assert.Equal(mpp, slide.MinUnitsPerPixel, 6);
            // The extent is pixels times mpp; MinY is negative because y runs downward into
            // negative values.
            Assert.Equal(200 * mpp, slide.Schema.Extent.MaxX, 6);
            Assert.Equal(-150 * mpp, slide.Schema.Extent.MinY, 6);
            Assert.Equal("DICOM WSI", slide.ExternInfo["DICOM.WSIType"]);
            Assert.Equal("2026-01-02", slide.ExternInfo["DICOM.Date"]);
            Assert.Equal("Test^Patient", slide.ExternInfo["PatientName"]);

            // Tile col 1 of row 0 is compared with TileColor(0, 1, 0), so TileColor takes the row
            // before the column.
            using var tile = slide.GetTileMat(Tile(slide, 0, 1));
            Assert.Equal(new Size(64, 64), tile.Size());
            AssertNear(TestDicom.TileColor(0, 1, 0), tile.At<Vec3b>(10, 10));
            Assert.Equal(tile.Size(), Cv2.ImDecode(slide.GetTile(Tile(slide, 0, 1)), ImreadModes.Color).Size());
            using var tile2 = slide.GetTileMat(Tile(slide, 2, 0));
            AssertNear(TestDicom.TileColor(0, 0, 2), tile2.At<Vec3b>(5, 5));

            // The 10 x 10 region at (60, 60) crosses the 64-pixel tile border: row 0, column 3 is
            // x 63, y 60 in tile (0, 0), while row 9, column 4 is x 64, y 69 in tile row 1, column
            // 1.
            using var region = slide.ReadRegion(60, 60, 10, 10, 0, out int w, out int h);
            Assert.Equal((10, 10), (w, h));
            AssertNear(TestDicom.TileColor(0, 0, 0), region.At<Vec3b>(0, 3));
            AssertNear(TestDicom.TileColor(1, 1, 0), region.At<Vec3b>(9, 4));
            // Coordinates are level-0 pixels; reading the whole 200 x 150 area at layer 1 returns
            // the layer's own 50 x 38 size.
            using var layer1 = slide.ReadRegion(0, 0, 200, 150, 1, out w, out h);
            Assert.Equal((50, 38), (w, h));
            AssertNear(TestDicom.TileColor(0, 0, 1), layer1.At<Vec3b>(30, 40));

            var images = slide.GetExternImages();
            Assert.Equal(new Size(300, 200), images["preview"].Size());
            AssertNear(new Vec3b(200, 150, 100), images["preview"].At<Vec3b>(50, 50));
            AssertNear(new Vec3b(0, 0, 255), images["label"].At<Vec3b>(50, 50));
            AssertNear(new Vec3b(10, 40, 200), images["macro"].At<Vec3b>(50, 50));

            // Copies under an x_ prefix, so Create started from x_L0 has to locate x_L1 and x_L2
            // next to it.
            foreach (var level in new[] { 0, 1, 2 })
                File.Copy(Path.Combine(_dir, $"L{level}.dcm"), Path.Combine(_dir, $"x_L{level}.dcm"));
            using var created = Assert.IsType<DICOMSlideBase>(SlideSourceBase.Create(Path.Combine(_dir, "x_L0.dcm")));
            foreach (var level in new[] { 0, 1 })
            {
                using var createdTile = created.GetTileMat(Tile(created, level, 0));
                AssertNear(TestDicom.TileColor(0, 0, level), createdTile.At<Vec3b>(5, 5));
            }
            // A slice at level 2's resolution over the full extent, so its pixels come from level
            // 2 tiles.
            using var slice = created.GetSlice(new SliceInfo { Extent = created.Schema.Extent, Resolution = created.Schema.Resolutions[2].UnitsPerPixel });
            AssertNear(TestDicom.TileColor(0, 0, 2), slice.At<Vec3b>(2, 2));
        }

        // the expected pixel-data size takes BitsPerPixel (all channels together) once: 24-bit RGB is 3 bytes a pixel
        [Fact]
        public void DicomImageInfo_ExpectedDataSize_IsPixelsTimesBytesPerPixel()
        {
            // 4 x 2 pixels at 24 bits, i.e. 3 bytes each, gives 24 bytes.
            var info = new DicomImageInfo { Width = 4, Height = 2, BitsPerPixel = 24, Channels = 3 };
            Assert.Equal(4 * 2 * 3, info.GetExpectedDataSize());
        }

        // a file that is not DICOM Part-10, and a single-frame image opened as a slide, are refused
        [Fact]
        public void Open_RefusesForeignAndSingleFrameFiles()
        {
            var foreign = Path.Combine(_dir, "foreign.dcm");
            // Plain text with no DICOM structure, which Create must refuse with
            // InvalidDataException.
            File.WriteAllText(foreign, new string('x', 400));
            var ex = Assert.Throws<InvalidDataException>(() => SlideSourceBase.Create(foreign));
            Assert.Contains("not a DICOM Part-10 file", ex.Message);

            // A single-frame image passed straight to the slide constructor, instead of being
            // found as an associated image.
            var single = TestDicom.MakeImage(Path.Combine(_dir, "label.dcm"), Flat(200, 200, new Vec3b(0, 0, 255)));
            ex = Assert.Throws<InvalidDataException>(() => new DICOMSlideBase(single));
            Assert.Contains("single frame", ex.Message);
        }
    }
}
