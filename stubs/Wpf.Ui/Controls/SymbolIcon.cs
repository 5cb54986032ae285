// Stand-in for WPF-UI's icon elements: a SymbolIcon draws its glyph (the SymbolRegular code point) in a TextBlock
// set in the icon font Windows ships.
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

public abstract class IconElement : FrameworkElement
{
}

public class FontIcon : IconElement
{
    public static readonly DependencyProperty FontSizeProperty = TextElement.FontSizeProperty.AddOwner(typeof(FontIcon));

    public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }

    // FontSize and Foreground reach the glyph through property inheritance.
    protected readonly System.Windows.Controls.TextBlock Glyph = new()
    {
        VerticalAlignment = VerticalAlignment.Center,
        FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
    };

    public FontIcon() => AddVisualChild(Glyph);

    protected override int VisualChildrenCount => 1;
    protected override Visual GetVisualChild(int index) => Glyph;

    protected override Size MeasureOverride(Size availableSize)
    {
        Glyph.Measure(availableSize);
        return Glyph.DesiredSize;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        Glyph.Arrange(new Rect(finalSize));
        return finalSize;
    }
}

public class SymbolIcon : FontIcon
{
    public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(
        nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon),
        new PropertyMetadata(default(SymbolRegular), (d, e) => ((SymbolIcon)d).Glyph.Text = char.ConvertFromUtf32((int)e.NewValue)));

    public SymbolRegular Symbol { get => (SymbolRegular)GetValue(SymbolProperty); set => SetValue(SymbolProperty, value); }
}
