using System;
using System.Globalization;
using System.Windows.Data;

namespace BatchPrintCN;

/// <summary>
/// Boundary converter: copies text (string) ↔ number (double?).
/// Unparsable or smaller values become 1. ConvertBack rounds and clamps to 1-999.
/// </summary>
public class CopiesTextToNumberConverter : IValueConverter
{
    /// <summary>
    /// Fractional and values above 999 pass through unchanged here; only ConvertBack rounds and
    /// clamps. For example, "0.5" or "abc" gives 1.0.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is string s && double.TryParse(s, out var d) && d >= 1) return d;
        return 1.0;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Example: 3.6 gives "4", 1500 gives "999", 0 or a non-double gives "1".
        if (value is double d && d >= 1) return Math.Min(999, Math.Round(d)).ToString();
        return "1";
    }
}
