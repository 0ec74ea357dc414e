/*
 * Code-behind for a WPF button control that exposes its brushes, tooltip, content, active state
 * and command as dependency properties. The XAML markup and callers can bind to these properties.
 * Each CLR property does nothing more than forward to GetValue or SetValue on its registered
 * property.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace d_Viewer;

public partial class ZoomButton
{
    /// <summary>
    /// Each registration's name must match its wrapper property so that XAML and bindings resolve
    /// it. Every property here defaults to null except IsActive.
    /// </summary>
    public static readonly DependencyProperty ForegroundProperty =
        DependencyProperty.Register("Foreground", typeof(Brush), typeof(ZoomButton),
            new PropertyMetadata(null));

    public static readonly DependencyProperty ToolTipProperty =
        DependencyProperty.Register("ToolTip", typeof(object), typeof(ZoomButton),
            new PropertyMetadata(null));

    public static readonly DependencyProperty CommandProperty =
        DependencyProperty.Register("Command", typeof(ICommand), typeof(ZoomButton),
            new PropertyMetadata(null));

    public static readonly DependencyProperty CommandParameterProperty =
        DependencyProperty.Register("CommandParameter", typeof(object), typeof(ZoomButton),
            new PropertyMetadata(null));

    public static readonly DependencyProperty ContentProperty =
        DependencyProperty.Register("Content", typeof(object), typeof(ZoomButton),
            new PropertyMetadata(null));

    public static readonly DependencyProperty RectangleFillProperty =
        DependencyProperty.Register("RectangleFill", typeof(Brush), typeof(ZoomButton),
            new PropertyMetadata(null));

    /// <summary>
    /// The default must match the registered type, so the bool uses false; a null default would
    /// make registration throw.
    /// </summary>
    public static readonly DependencyProperty IsActiveProperty =
        DependencyProperty.Register("IsActive", typeof(bool), typeof(ZoomButton),
            new PropertyMetadata(false));

    public ZoomButton()
    {
        // Loads the control's XAML markup, so elements declared there exist only after this call.
        InitializeComponent();
    }

    public bool IsActive
    {
        // WPF bindings, styles and XAML set values by calling SetValue directly and bypass these
        // wrappers, so logic added to a wrapper would not run for them.
        get => (bool)GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }

    public Brush Foreground
    {
        get => (Brush)GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }

    public object ToolTip
    {
        get => GetValue(ToolTipProperty);
        set => SetValue(ToolTipProperty, value);
    }

    public ICommand Command
    {
        get => (ICommand)GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    public object CommandParameter
    {
        get => GetValue(CommandParameterProperty);
        set => SetValue(CommandParameterProperty, value);
    }

    public object Content
    {
        get => GetValue(ContentProperty);
        set => SetValue(ContentProperty, value);
    }

    public Brush RectangleFill
    {
        get => (Brush)GetValue(RectangleFillProperty);
        set => SetValue(RectangleFillProperty, value);
    }
}
