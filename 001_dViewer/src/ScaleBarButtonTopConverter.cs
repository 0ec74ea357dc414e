/*
 * Computes a top offset for the scale-bar button. The parameter is a value between the bound
 * minTop and maxTop. The offset uses the track height, which is the container height minus the
 * button height. maxTop maps to 0 and minTop maps to the full track. Bad or missing inputs, an
 * empty range or a non-positive container height give 0.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace d_Viewer
{
    public class ScaleBarButtonTopConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (!TryGetDouble(parameter, culture, out var minPercent) ||
                values.Length < 4 ||
                !TryGetDouble(values[0], culture, out var minTop) ||
                !TryGetDouble(values[1], culture, out var maxTop) ||
                !TryGetDouble(values[2], culture, out var containerHeight) ||
                !TryGetDouble(values[3], culture, out var buttonHeight) ||
                maxTop <= minTop ||
                containerHeight <= 0)
            {
                return 0d;
            }

            // Worked example: minTop 10, maxTop 100, parameter 55, container 300, button 20. The
            // track is 280, progress is (100-55)/90 = 0.5, and the result is 140.
            minPercent = Math.Clamp(minPercent, minTop, maxTop);
            buttonHeight = Math.Max(0, buttonHeight);
            // A button taller than the container gives a zero track, so the result is 0.
            var trackHeight = Math.Max(0, containerHeight - buttonHeight);
            var progress = (maxTop - minPercent) / (maxTop - minTop);

            return Math.Clamp(progress, 0d, 1d) * trackHeight;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        private static bool TryGetDouble(object? value, CultureInfo culture, out double result)
        {
            result = 0d;
            // Parses with the invariant culture whatever the culture argument is, so "1.5" is read
            // the same everywhere.
            return value is not null && double.TryParse(System.Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out result);
        }
    }
}
