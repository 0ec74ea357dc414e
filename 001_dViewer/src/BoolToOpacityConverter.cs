/*
 * Maps a bool to an opacity for bindings. True gives 1.0 and false gives 0.4 by default. An
 * optional "enabled,disabled" parameter such as "1,0.25" overrides either value.
 */
using System.Globalization;
using System.Windows.Data;

namespace d_Viewer
{
    public class BoolToOpacityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double enabledOpacity = 1.0;
            double disabledOpacity = 0.4;

            if (parameter is string s)
            {
                var parts = s.Split(',');
                // Parses with the current culture. A part that fails to parse keeps its default,
                // so "x,0.2" changes only the disabled value.
                if (parts.Length >= 1 && double.TryParse(parts[0], out var e))
                    enabledOpacity = e;
                if (parts.Length >= 2 && double.TryParse(parts[1], out var d))
                    disabledOpacity = d;
            }

            // Any non-bool value, including null, gets the disabled opacity.
            return value is bool b && b ? enabledOpacity : disabledOpacity;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
