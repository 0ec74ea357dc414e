/*
 * Defines three attached WPF properties that any element can carry: corner radius, hover brush and
 * click brush. Each is registered with the Inherits option, so a value set on an ancestor flows
 * down to descendants unless they set their own. The class only stores these values and draws
 * nothing itself.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace d_converter.Handy
{
    /// <summary>
    /// 按钮帮助类
    /// </summary>
    public static class ButtonHelper
    {
        #region CornerRadius

        /// <summary>
        /// 按钮圆角半径
        /// </summary>
        public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.RegisterAttached("CornerRadius", typeof(CornerRadius), typeof(ButtonHelper), new FrameworkPropertyMetadata(new CornerRadius(0), FrameworkPropertyMetadataOptions.Inherits));
        /// <summary>
        /// Because the property inherits, every descendant without its own value reads the value
        /// set here.
        /// </summary>
        public static void SetCornerRadius(DependencyObject element, CornerRadius value) => element.SetValue(CornerRadiusProperty, value);
        /// <summary>
        /// If no element up the tree sets it, this returns a radius of 0 on all corners.
        /// </summary>
        public static CornerRadius GetCornerRadius(DependencyObject element) => (CornerRadius)element.GetValue(CornerRadiusProperty);
        #endregion

        #region HoverBackgroundProperty

        /// <summary>
        /// 按钮鼠标滑过背景色
        /// </summary>
        public static readonly DependencyProperty HoverBackgroundProperty = DependencyProperty.RegisterAttached("HoverBackground", typeof(Brush), typeof(ButtonHelper), new FrameworkPropertyMetadata(Brushes.Transparent, FrameworkPropertyMetadataOptions.Inherits));
        public static void SetHoverBackground(DependencyObject element, Brush value) => element.SetValue(HoverBackgroundProperty, value);
        /// <summary>
        /// If unset, this returns Transparent, not null.
        /// </summary>
        public static Brush GetHoverBackground(DependencyObject element) => (Brush)element.GetValue(HoverBackgroundProperty);
        #endregion

        #region Click

        /// <summary>
        /// 按钮单击背景色
        /// </summary>
        public static readonly DependencyProperty ClickBackgroundProperty = DependencyProperty.RegisterAttached("ClickBackground", typeof(Brush), typeof(ButtonHelper), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));
        public static void SetClickBackground(DependencyObject element, Brush value) => element.SetValue(ClickBackgroundProperty, value);
        /// <summary>
        /// Unlike the hover brush, the default is null, so callers get null when no element up the
        /// tree sets it.
        /// </summary>
        public static Brush GetClickBackground(DependencyObject element) => (Brush)element.GetValue(ClickBackgroundProperty);
        #endregion
    }
}
