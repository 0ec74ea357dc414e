/*
 * Reports whether a bound zoom value matches the numeric converter parameter, within 0.05. For
 * example, 2.03 against "2" gives true, but 2.06 does not. A missing parameter, an unset or null
 * value, or a value that cannot be read as a number gives false.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace d_Viewer
{
    public class ScaleBarEqualsZoomConverter : IValueConverter
    {
        private const double Epsilon = 0.05;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The parameter is parsed with the binding culture, so in cultures with a comma
            // decimal separator it must use a comma.
            if (parameter == null || !double.TryParse(parameter.ToString(), NumberStyles.Any, culture, out var param))
            {
                return false;
            }

            if (value == null || value == DependencyProperty.UnsetValue)
            {
                return false;
            }

            if (!TryToDouble(value, culture, out var v))
            {
                return false;
            }

            return Math.Abs(v - param) < Epsilon;
        }

        private static bool TryToDouble(object value, CultureInfo culture, out double result)
        {
            // Common numeric types are converted directly. Any other value is turned into text and
            // parsed with the binding culture.
            switch (value)
            {
                case double d:
                    result = d;
                    return true;
                case float f:
                    result = f;
                    return true;
                case int i:
                    result = i;
                    return true;
                case long l:
                    result = l;
                    return true;
                case decimal m:
                    result = (double)m;
                    return true;
                default:
                    return double.TryParse(System.Convert.ToString(value, culture), NumberStyles.Any, culture, out result);
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
