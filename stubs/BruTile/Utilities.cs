// Stand-in for BruTile.Utilities (BruTile 4.x): picks the pyramid level nearest to a resolution.
namespace BruTile
{
    public static class Utilities
    {
        /// <summary>The level whose units-per-pixel is nearest to <paramref name="unitsPerPixel"/>; past either end, the end level.</summary>
        public static int GetNearestLevel(IDictionary<int, Resolution> resolutions, double unitsPerPixel)
        {
            if (resolutions.Count == 0) throw new ArgumentException("No tile resolutions");
            var ordered = resolutions.OrderByDescending(r => r.Value.UnitsPerPixel).ToList();
            if (unitsPerPixel >= ordered[0].Value.UnitsPerPixel) return ordered[0].Key;
            if (unitsPerPixel <= ordered[^1].Value.UnitsPerPixel) return ordered[^1].Key;
            int result = ordered[0].Key;
            double best = double.MaxValue;
            foreach (var r in ordered)
            {
                double d = Math.Abs(Math.Log(r.Value.UnitsPerPixel) - Math.Log(unitsPerPixel));
                if (d < best) { best = d; result = r.Key; }
            }
            return result;
        }
    }
}
