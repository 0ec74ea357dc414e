/*
 * Defines one inheritable attached corner-radius property for text boxes, with a default of 0 on
 * all corners. It is registered under TextBoxHelper, so it is a separate property from
 * ButtonHelper's CornerRadius, and setting one does not change the other.
 */
using System.Windows;
using System.Windows.Controls;

namespace d_converter.Handy
{
    /// <summary>
    /// 文本框帮助类
    /// </summary>
    public static class TextBoxHelper
    {
        #region CornerRadius

        /// <summary>
        /// 文本框圆角半径
        /// </summary>
        public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.RegisterAttached("CornerRadius", typeof(CornerRadius), typeof(TextBoxHelper), new FrameworkPropertyMetadata(new CornerRadius(0), FrameworkPropertyMetadataOptions.Inherits));
        public static void SetCornerRadius(DependencyObject element, CornerRadius value) => element.SetValue(CornerRadiusProperty, value);
        public static CornerRadius GetCornerRadius(DependencyObject element) => (CornerRadius)element.GetValue(CornerRadiusProperty);
        #endregion
    }
}
