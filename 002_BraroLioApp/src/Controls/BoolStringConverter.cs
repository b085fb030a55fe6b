using System.Globalization;
using System.Windows.Data;

namespace BraroLio.App.Controls;

/// <summary>
/// Picks one of two texts from the parameter "text when true;text when false".
/// </summary>
public sealed class BoolStringConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var parts = (parameter as string ?? "").Split(';', 2);
        return value is true ? parts[0] : parts.Length > 1 ? parts[1] : "";
    }

    public object ConvertBack(object? value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
