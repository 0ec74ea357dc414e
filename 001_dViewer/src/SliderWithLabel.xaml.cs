/*
 * Labelled slider control whose label, range, step, value and number format are dependency
 * properties for binding from XAML. FormattedValue is computed text rather than a dependency
 * property. The change callbacks on Value and ValueStringFormat therefore raise PropertyChanged
 * for it so its bindings refresh. Changes to the other properties raise nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

namespace d_Viewer
{
    /// <summary>
    /// SliderWithLabel.xaml 的交互逻辑
    /// </summary>
    public partial class SliderWithLabel : UserControl, INotifyPropertyChanged
    {
        public SliderWithLabel()
        {
            InitializeComponent();
        }

        public new event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Hides the inherited IsEnabled with a separate dependency property defaulting to true;
        /// code going through this type reads and writes this one, not UIElement.IsEnabledProperty.
        /// </summary>
        public new bool IsEnabled
        {
            get => (bool)GetValue(IsEnabledProperty);
            set => SetValue(IsEnabledProperty, value);
        }
        public static new readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.Register("IsEnabled", typeof(bool), typeof(SliderWithLabel),
        new PropertyMetadata(true));

        //标签文本
        public string LabelText
        {
            get => (string)GetValue(LabelTextProperty);
            set => SetValue(LabelTextProperty, value);
        }
        public static readonly DependencyProperty LabelTextProperty =
            DependencyProperty.Register("LabelText", typeof(string), typeof(SliderWithLabel), new PropertyMetadata(null));

        //最小值
        public double Minimum
        {
            get => (double)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }
        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register("Minimum", typeof(double), typeof(SliderWithLabel), new PropertyMetadata(0.0));

        //最大值
        public double Maximum
        {
            get => (double)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }
        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register("Maximum", typeof(double), typeof(SliderWithLabel), new PropertyMetadata(100.0));

        //间隔值
        public double SmallChange
        {
            get => (double)GetValue(SmallChangeProperty);
            set => SetValue(SmallChangeProperty, value);
        }
        public static readonly DependencyProperty SmallChangeProperty =
            DependencyProperty.Register("SmallChange", typeof(double), typeof(SliderWithLabel), new PropertyMetadata(1.0));

        //当前值
        public double Value
        {
            get => (double)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }
        /// <summary>
        /// Defaults to 0 inside the default range 0 to 100 with SmallChange 1; nothing here coerces
        /// Value into Minimum and Maximum.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(double), typeof(SliderWithLabel), new PropertyMetadata(0.0, OnFormattedValueChanged));

        //格式化字符串
        public string ValueStringFormat
        {
            get => (string)GetValue(ValueStringFormatProperty);
            set => SetValue(ValueStringFormatProperty, value);
        }
        /// <summary>
        /// Defaults to F0, so a Value of 2.6 shows as 3, while F2 turns 3.14159 into 3.14 using the
        /// current culture's decimal separator.
        /// </summary>
        public static readonly DependencyProperty ValueStringFormatProperty =
            DependencyProperty.Register("ValueStringFormat", typeof(string), typeof(SliderWithLabel), new PropertyMetadata("F0", OnFormattedValueChanged));

        //界面显示用的格式化结果
        public string FormattedValue => Value.ToString(ValueStringFormat, System.Globalization.CultureInfo.CurrentCulture);

        //数值/格式字符串改变时，通知界面 FormattedValue 有更新
        private static void OnFormattedValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is SliderWithLabel sld)
            {
                // The literal name must match the FormattedValue property for bindings to pick up
                // the change.
                sld.PropertyChanged?.Invoke(sld, new PropertyChangedEventArgs("FormattedValue"));
            }
        }
    }
}
