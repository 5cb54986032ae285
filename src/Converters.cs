/*
 * WPF binding helpers for visibility and button content. Two converters turn a bool or a text
 * value into a Visibility, and a template selector chooses a Button's content template depending
 * on whether the content is a string.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using BatchPrintCN;

namespace BatchPrintCN;

public class InverseBoolToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// True collapses the element. False, null or any non-bool value shows it.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is bool b && b ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Only Collapsed maps back to true. Every other value, including one that isn't a Visibility,
    /// gives false.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is Visibility v && v == Visibility.Collapsed;
}

public class EmptyTextToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => string.IsNullOrWhiteSpace(value as string) ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The binding is one-way in effect, because DoNothing leaves the source value unchanged.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => System.Windows.Data.Binding.DoNothing;
}

public class BtnContentTemplateSelector : System.Windows.Controls.DataTemplateSelector
{
    public DataTemplate? TextTemplate { get; set; }

    public override DataTemplate? SelectTemplate(object? item, DependencyObject container)
    {
        // When the container is not a ContentPresenter templated by a Button, no template is
        // selected.
        if (container is not ContentPresenter cp) return null;
        if (cp.TemplatedParent is not System.Windows.Controls.Button btn) return null;

        // String content uses the button's own ContentTemplate if one is set, and TextTemplate
        // otherwise. Other content gets only the button's template, which may be null.
        if (item is string)
            return btn.ContentTemplate ?? TextTemplate;
        return btn.ContentTemplate;
    }
}
