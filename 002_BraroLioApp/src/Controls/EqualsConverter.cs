/*
 * Binding converters. EqualsConverter compares a value's string form with the parameter, and when
 * converting back it turns true into the enum member named by the parameter.
 * InverseBoolToVisibilityConverter collapses an element when its value is true.
 * ReferenceEqualsConverter checks whether two bound values are the same non-null object.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace BraroLio.App.Controls;

public sealed class EqualsConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        string.Equals(value?.ToString(), parameter?.ToString(), StringComparison.Ordinal);

    public object ConvertBack(object? value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is true && parameter is string s && targetType.IsEnum)
        {
            // Enum.Parse throws if the parameter names no member of the target enum.
            return Enum.Parse(targetType, s);
        }
        // False or any other value returns Binding.DoNothing, so the source keeps its current
        // value.
        return Binding.DoNothing;
    }
}

public sealed class InverseBoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is true ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object? value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

public sealed class ReferenceEqualsConverter : IMultiValueConverter
{
    public static ReferenceEqualsConverter Instance { get; } = new();

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) =>
        values.Length == 2 && values[0] != null && values[0] == values[1];

    public object[] ConvertBack(object? value, Type[] targetTypes, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
