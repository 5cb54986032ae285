// Stand-in for WPF-UI's NumberBox: a TextBox whose Value (double?, clamped to Minimum..Maximum) and Text stay in step.
using System.Globalization;
using System.Windows;
using System.Windows.Input;

namespace Wpf.Ui.Controls;

/// <summary>
/// WPF-UI's NumberBox also has spin buttons and steps Value by SmallChange and LargeChange. This
/// stub has neither the buttons nor any stepping.
/// </summary>
public class NumberBox : System.Windows.Controls.TextBox
{
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(double?), typeof(NumberBox),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged, Clamp));

    public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
        nameof(Minimum), typeof(double), typeof(NumberBox), new PropertyMetadata(double.MinValue, OnRangeChanged));

    public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
        nameof(Maximum), typeof(double), typeof(NumberBox), new PropertyMetadata(double.MaxValue, OnRangeChanged));

    public double? Value { get => (double?)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public double Minimum { get => (double)GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
    public double Maximum { get => (double)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }

    private static object? Clamp(DependencyObject d, object? value)
    {
        var box = (NumberBox)d;
        return value is double v ? Math.Max(box.Minimum, Math.Min(box.Maximum, v)) : null;
    }

    // Writing Text raises TextChanged, as the library does.
    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var box = (NumberBox)d;
        box.Text = e.NewValue is double v ? v.ToString(CultureInfo.CurrentCulture) : string.Empty;
    }

    private static void OnRangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => d.CoerceValue(ValueProperty);

    // Typed text becomes Value only when the box loses focus or Enter is pressed.
    private void Commit()
    {
        var text = Text.Trim();
        if (text.Length == 0) Value = null;
        else if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out var v)) Value = v;
        var shown = Value is double d ? d.ToString(CultureInfo.CurrentCulture) : string.Empty;
        if (Text != shown) Text = shown;
    }

    protected override void OnLostFocus(RoutedEventArgs e)
    {
        Commit();
        base.OnLostFocus(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Enter) Commit();
        base.OnKeyDown(e);
    }
}
