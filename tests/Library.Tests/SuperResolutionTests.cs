using OpenCvSharp;
using OpenSlideSharp.BruTile;
using static Library.Tests.ColorProcessingTests;

namespace Library.Tests
{
    /// <summary>
    /// The super-resolution type and models are static. Sharing the collection keeps other tests on
    /// that state from running alongside this one.
    /// </summary>
    [Collection("DisplayState")]
    public class SuperResolutionTests : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory("srtests").FullName;

        public void Dispose()
        {
            // Resets the statics so later tests see super-resolution off and no models.
            SlideSourceBase.SuperResolutionType_ = SuperResolutionType.None;
            SlideSourceBase.TCTSuperResolutionV2 = SlideSourceBase.IHCHESuperResolutionV2 = null;
            Directory.Delete(_dir, true);
        }

        // A model is built from an engine path (one that cannot be loaded throws, as 001 expects); with super-resolution
        // enabled, level-0 tiles run through SuperResolutionV2 and the TensorRT wrapper (an identity engine here): same size,
        // near the raw tile but re-encoded; other levels, a disabled source or a type without a model are left alone
        [Fact]
        public void EnabledSource_RunsLevel0TilesThroughTheModel()
        {
            // xUnit's Throws matches the exact type, so the constructor must throw Exception
            // itself, not a subclass.
            Assert.Throws<Exception>(() => new SuperResolutionV2(Path.Combine(_dir, "missing.engine")));
            var engine = Path.Combine(_dir, "tct.engine");
            File.WriteAllBytes(engine, new byte[16]);
            SlideSourceBase.TCTSuperResolutionV2 = new SuperResolutionV2(engine);
            SlideSourceBase.SuperResolutionType_ = SuperResolutionType.TCT;

            var svs = TestSlides.MakeSvs(Path.Combine(_dir, "s.svs"), 600, 400, false);
            // A second source on the same file without super-resolution gives reference tiles.
            using var raw = new OpenSlideBase(svs, false);
            using var source = new OpenSlideBase(svs, false) { SuperResolutionEnabled = true };
            Assert.True(source.NeedProcessImage());
            using Mat r0 = Tile(raw), t0 = Tile(source), r1 = Tile(raw, 1), t1 = Tile(source, 1);
            Assert.Equal(r0.Size(), t0.Size());
            // The mean absolute difference per channel value must be above 0.01 and at most 4. The
            // tile must change, but only a little.
            Assert.InRange(Cv2.Norm(r0, t0, NormTypes.L1) / (r0.Total() * 3), 0.01, 4);
            // A level-1 tile must be byte-identical to the raw one.
            Assert.Equal(0, Cv2.Norm(r1, t1, NormTypes.INF));

            // Only the TCT model is assigned here, so HEIHC has no model to run.
            SlideSourceBase.SuperResolutionType_ = SuperResolutionType.HEIHC;
            Assert.False(source.NeedProcessImage());
            SlideSourceBase.SuperResolutionType_ = SuperResolutionType.TCT;
            source.SuperResolutionEnabled = false;
            Assert.False(source.NeedProcessImage());
        }
    }
}
