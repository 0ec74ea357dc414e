/*
 * Formats a map click as its world position rounded to whole units, with the clicked feature's
 * description, or "no feature", on a second line.
 */
using Mapsui.UI;

namespace d_Viewer.ExtensionMethods;

internal static class InfoEventArgsExtensions
{
    public static string ToDisplayText(this MapInfo args)
    {
        return $"World Position={args.WorldPosition.X:F0},{args.WorldPosition.Y:F0}\n" +
               $"Feature={args.Feature.ToDisplayText()}";
    }
}
