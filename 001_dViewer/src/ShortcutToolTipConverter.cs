/*
 * Builds a tooltip from a localized label and an optional shortcut text. The parameter is a
 * resource key for the label, and the key itself is used when no resource is found. The shortcut
 * comes from values[0]. Both are joined with the "ShortcutTooltipFormat" resource, or "{0} ({1})"
 * if that resource is missing. For example, the label "Open" and shortcut "Ctrl+O" give "Open
 * (Ctrl+O)".
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace d_Viewer
{
    public sealed class ShortcutToolTipConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
        {
            // An unset binding value is treated as having no shortcut.
            var shortcut = values.Length > 0 && values[0] != DependencyProperty.UnsetValue
                ? values[0]?.ToString()
                : null;
            var key = parameter?.ToString();

            if (string.IsNullOrWhiteSpace(key))
            {
                // With no key, the result is the shortcut text alone, or an empty string.
                return shortcut ?? string.Empty;
            }

            var label = FindStringResource(key) ?? key;
            if (string.IsNullOrWhiteSpace(shortcut))
            {
                // With no shortcut, only the label is shown, without the brackets.
                return label;
            }

            var format = FindStringResource("ShortcutTooltipFormat") ?? "{0} ({1})";
            // A custom format resource must use {0} for the label and {1} for the shortcut.
            return string.Format(CultureInfo.CurrentCulture, format, label, shortcut);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        private static string? FindStringResource(string key)
        {
            try
            {
                // A missing key is turned into null so that the caller's fallback applies.
                return Application.Current?.TryFindResource(key)?.ToString();
            }
            catch (ResourceReferenceKeyNotFoundException)
            {
                return null;
            }
        }
    }
}
