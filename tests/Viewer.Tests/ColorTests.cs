using BruTile;
using Library.Tests;
using OpenCvSharp;
using OpenSlideSharp.BruTile;
using OpenSlideSharp.BruTile.ColorCorrection;
using Xunit;

namespace Viewer.Tests;

// Image adjustment. MapPageViewModel, which passes a page's colour parameters to its slide source
// (UpdateSlideSourceColorParams) and refreshes the tiles (UpdateColorRenders), cannot load here (its MarkFeature
// list needs WPF); the slide is opened as the viewer opens it (SlideSourceBase.Create, tile cache on) and its
// gamma set the way UpdateSlideSourceColorParams sets it.
public class ColorTests
{
    [Fact]
    public void GammaChangeReachesTheSlideSource_AndChangesTilesAlreadyRead()
    {
        var dir = Directory.CreateTempSubdirectory("color").FullName;
        using var source = (SlideSourceBase)SlideSourceBase.Create(TestSlides.MakeSvs(Path.Combine(dir, "s.svs")), useDICOMProperties: false);
        var tile = new TileInfo { Index = new TileIndex(0, 0, 0) };
        // Tile (0, 0) of level 0, read once with gamma off so the next read comes from the tile
        // cache.
        var before = source.GetTile(tile);

        source.GammaValue = 2.0;
        source.ExecGamma = true;
        // The value and switch are set first, then the table is rebuilt from them.
        source.UpdateGammaLookUpTable();
        var after = source.GetTile(tile);
        // The tile differs even though it was cached, so the cache does not keep pre-gamma tiles.
        Assert.NotEqual(before, after);
        // OpenCV decodes to BGR order, so sample 0 is blue.
        static byte FirstBlue(byte[] jpg) { using var m = Cv2.ImDecode(jpg, ImreadModes.Color); return m.At<Vec3b>(0, 0)[0]; }
        Assert.True(FirstBlue(after) > FirstBlue(before));

        source.ExecGamma = false;
        // With gamma off, the tile is byte-identical to the first read.
        Assert.Equal(before, source.GetTile(tile));

        // the real.lut and real2.lut shipped beside the program, loaded as MainWindowViewModel loads them, change the tile in Brilliant and Real modes
        GlobalColorTable.BrilliantColorTable = GlobalColorTable.RealColorTable = null;
        GlobalColorTable.InitBrilliant(Path.Combine(AppContext.BaseDirectory, "real.lut"));
        GlobalColorTable.InitReal(Path.Combine(AppContext.BaseDirectory, "real2.lut"));
        // The tables load in the background; wait up to 60 s.
        Assert.True(SpinWait.SpinUntil(() => GlobalColorTable.BrilliantColorTable != null && GlobalColorTable.RealColorTable != null, 60000));
        foreach (var mode in new[] { SlideSourceBase.ColorMode.Brilliant, SlideSourceBase.ColorMode.Real })
        {
            source.Color_Mode = mode;
            Assert.NotEqual(before, source.GetTile(tile));
        }
        Directory.Delete(dir, true);
    }
}
