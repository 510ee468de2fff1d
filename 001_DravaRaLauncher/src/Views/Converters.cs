/*
 * Two one-way WPF binding converters that map a value to Visible or Collapsed; converting back is
 * unsupported and throws.
 */
using System.Windows;
using System.Windows.Data;

namespace DravaRa.Launcher.Views;

public sealed class NullToCollapsedConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Null and empty strings collapse. Whitespace and any other object, including false or
        // zero, stay visible.
        return value is null || value is string { Length: 0 } ? Visibility.Collapsed : Visibility.Visible;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

public sealed class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        var visible = value is true;
        // A parameter of "Invert", in any letter case, flips the result, so true gives Collapsed.
        // Non-bool values count as false, so they become Visible when inverted.
        if (string.Equals(parameter as string, "Invert", StringComparison.OrdinalIgnoreCase))
        {
            visible = !visible;
        }

        return visible ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
