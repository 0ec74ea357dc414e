using d_Viewer;
using Library.Tests;
using Mapsui;
using Mapsui.Geometries;
using Mapsui.Layers;
using OpenSlideSharp.BruTile;
using Xunit;

namespace Viewer.Tests;

// A slide opened as the map page opens it (SlideSourceBase.Create, a SlideTileLayer and an edit layer in a
// Mapsui map). MapPageViewModel and the annotation features cannot be loaded here (they hold WPF value types), so the view model's own steps are followed in the code.
public class MapPageTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("mappage").FullName;

    /// <summary>
    /// xUnit makes a new instance per test, so each test's folder is removed after it.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void OpenedSlideIsShownThroughItsTileLayer()
    {
        var path = TestSlides.MakeSvs(Path.Combine(_dir, "s.svs"));   // 1000 x 700 px at 0.5 µm/px, two levels
        using var source = (SlideSourceBase)SlideSourceBase.Create(path, useDICOMProperties: false);

        var layer = new SlideTileLayer(source);
        var map = new Map();
        map.Layers.Add(layer);
        map.Layers.Add(new WritableLayer { Name = "EditLayer", IsMapInfoLayer = true });

        // the layer covers the slide in µm and serves its tiles; with several levels it zooms over the preset resolutions
        Assert.Equal(new BoundingBox(0, -350, 500, 0).ToString(), map.Envelope.ToString());
        // Presets double from 0.25 to 32 µm/px.
        Assert.Equal(new[] { 0.25, 0.5, 1, 2, 4, 8, 16, 32 }, layer.Resolutions);
        // Tiles of level 1 in the schema.
        var tile = source.Schema.GetTileInfos(source.Schema.Extent, 1).First();
        Assert.NotEmpty(layer.TileSource.GetTile(tile));
    }

    [Fact]
    public void SingleLevelSlideZoomsOverThePresetsAroundItsResolution()
    {
        // one preset finer to one coarser than the slide's own; at 32 µm/px, the coarsest preset, the list ends there
        foreach (var (mpp, expected) in new[] { (1.0, new[] { 0.5, 1, 2 }), (32.0, new[] { 16.0, 32 }) })
        {
            // levels: 1 writes level 0 only.
            using var source = (SlideSourceBase)SlideSourceBase.Create(TestSlides.MakeSvs(Path.Combine(_dir, $"{mpp}.svs"), mpp: mpp, levels: 1), useDICOMProperties: false);
            Assert.Equal(expected, new SlideTileLayer(source).Resolutions);
        }
    }
}
