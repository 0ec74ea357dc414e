/*
 * Turns a SolidColorBrush into a frozen copy with reduced opacity, for translucent backgrounds.
 * The default opacity is 0.32, or a numeric converter parameter if one is given. Any other value
 * gives a transparent brush.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace d_Viewer
{
    public sealed class BrushToTranslucentBackgroundConverter : IValueConverter
    {
        private const double DefaultOpacity = 0.32;

        public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
        {
            var opacity = DefaultOpacity;
            if (parameter is not null)
            {
                // TryParse writes 0 into opacity when it fails, so a parameter that is not a
                // number gives a fully transparent result rather than the default.
                double.TryParse(parameter.ToString(), NumberStyles.Any, culture, out opacity);
            }

            if (value is SolidColorBrush brush)
            {
                // Works on a clone so the bound brush is never changed, and a frozen source brush
                // can still be used.
                var clone = brush.Clone();
                clone.Opacity = opacity;
                // Freezing makes the returned brush read-only and usable across threads.
                if (clone.CanFreeze)
                {
                    clone.Freeze();
                }
                return clone;
            }

            return Brushes.Transparent;
        }

        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
