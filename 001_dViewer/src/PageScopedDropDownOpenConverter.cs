/*
 * Lets several pages share one drop-down open flag. The result is true only when the flag is true
 * and the current page, values[1], equals the converter parameter. For example, open with page "A"
 * and parameter "A" gives true, but parameter "B" gives false.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace d_Viewer
{
    public sealed class PageScopedDropDownOpenConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
        {
            if (values.Length < 2 || values[0] is not bool dropDownOpen)
            {
                return false;
            }

            return dropDownOpen && Equals(values[1], parameter);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture)
        {
            // A two-way write-back always sets the open flag to false and leaves the page value
            // unchanged.
            return new object[] { false, Binding.DoNothing };
        }
    }
}
