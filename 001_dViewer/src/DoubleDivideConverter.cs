/*
 * Divides a bound double by the converter parameter, and ConvertBack multiplies it back. The
 * divisor defaults to 2 when the parameter is missing, not numeric or zero. For example, 300 with
 * "3" gives 100 and converts back to 300.
 */
using System.Globalization;
using System.Windows.Data;

namespace d_Viewer
{
    public class DoubleDivideConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double v;
            // Only a boxed double is accepted. A boxed int or any other type returns 0.0.
            if (value != null && value is double)
                v = (double)value;
            else
                return 0.0;

            double divisor;
            // Falling back to 2 avoids a division by zero. For example, a parameter of "0" turns
            // 300 into 150.
            if (!double.TryParse(parameter?.ToString(), NumberStyles.Any, culture, out divisor) || divisor == 0)
                divisor = 2.0;

            return v / divisor;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double v;
            if (value != null && value is double)
                v = (double)value;
            else
                return 0.0;

            double divisor;
            if (!double.TryParse(parameter?.ToString(), NumberStyles.Any, culture, out divisor) || divisor == 0)
                divisor = 2.0;

            return v * divisor;
        }
    }
}
