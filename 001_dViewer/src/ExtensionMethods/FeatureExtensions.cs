/*
 * Builds a single-line description of a feature: fixed messages for null or field-less features,
 * otherwise key:value pairs joined with no separator.
 */
using Mapsui.Providers;
using System.Text;

namespace d_Viewer.ExtensionMethods;
internal static class FeatureExtensions
{
    public static string ToDisplayText(this IFeature? feature)
    {
        if (feature == null) return "no feature";
        if (!feature.Fields.Any()) return "feature with no attributes";
        var sb = new StringBuilder();
        foreach (var key in feature.Fields)
        {
            sb.Append($"{key}:{feature[key]}");
        }
        return sb.ToString();
    }
}
