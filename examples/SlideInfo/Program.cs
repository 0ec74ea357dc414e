// Opens a slide, prints its size, levels and resolution, and writes one region as PNG.
// Usage: dotnet run --project examples/SlideInfo -- <slide> [out.png]
using OpenCvSharp;
using OpenSlideSharp.BruTile;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: SlideInfo <slide file> [region.png]");
    return 1;
}

using var source = (SlideSourceBase)SlideSourceBase.Create(args[0]);
// qptiff: every channel on, in fusion mode, as d-Viewer shows it when it opens one
if (source is OpenSlideSharp.BruTile.QptiffSlide.QptiffSlideBase qptiff)
    qptiff.SetChannelState(true, qptiff.QptiffSlide.ChannelColorByName.Keys);
var schema = source.Schema;
var level0 = schema.Resolutions[0];
Console.WriteLine($"Slide:      {source.Name} ({source.GetType().Name})");
Console.WriteLine($"Size:       {schema.Extent.Width / source.MinUnitsPerPixel:F0} x {schema.Extent.Height / source.MinUnitsPerPixel:F0} px");
Console.WriteLine($"Resolution: {source.MinUnitsPerPixel} units/px (µm/px when the slide gives mpp)");
Console.WriteLine($"Levels:     {schema.Resolutions.Count}");
foreach (var (level, r) in schema.Resolutions.OrderBy(r => r.Key))
    Console.WriteLine($"  level {level}: {r.UnitsPerPixel:G6} units/px, {schema.Extent.Width / r.UnitsPerPixel:F0} x {schema.Extent.Height / r.UnitsPerPixel:F0} px, tiles {r.TileWidth}x{r.TileHeight}");

// region: the top-left 512x512 level-0 pixels (or less)
var size = Math.Min(512, Math.Min(schema.Extent.Width, schema.Extent.Height) / level0.UnitsPerPixel);
var extent = new BruTile.Extent(0, -size * level0.UnitsPerPixel, size * level0.UnitsPerPixel, 0);
using var region = source.GetSlice(new SliceInfo { Extent = extent, Resolution = level0.UnitsPerPixel });
var output = args.Length > 1 ? args[1] : "region.png";
Cv2.ImWrite(output, region);
Console.WriteLine($"Region:     {region.Width}x{region.Height} px written to {output}");
return 0;
