/*
 * Picks a foreground brush from a hex color string and a checked flag. When checked, the result is
 * white. Otherwise the hex string is parsed into a color, and white is also used if that fails.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace d_Viewer
{
    public class CheckedToForegroundConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // values[0] = brushHex, values[1] = IsChecked
            if (values.Length >= 2)
            {
                // A true IsChecked wins over the hex value. False or a non-bool falls through to
                // the hex color.
                if (values[1] is bool b)
                {
                    // 点亮时使用白色
                    if (b)
                        return new SolidColorBrush(Colors.White);
                }
            }

            if (values.Length >= 1 && values[0] is string hex)
            {
                try
                {
                    // ColorConverter throws on text it cannot read, such as "#GG0000". The empty
                    // catch sends that case to the white fallback.
                    return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
                }
                catch { }
            }

            // fallback
            return new SolidColorBrush(Colors.White);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
