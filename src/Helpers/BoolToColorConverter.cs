using System.Globalization;

namespace TodoReminderApp.Helpers;

/// <summary>
/// ConverterParameter "trueColor,falseColor" (hex or a named colour such as White); gives a Color,
/// or a SolidColorBrush when the target is a Brush.
/// </summary>
public class BoolToColorConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var parts = (parameter as string ?? string.Empty).Split(',', StringSplitOptions.TrimEntries);
        var text = value is true ? parts.ElementAtOrDefault(0) : parts.ElementAtOrDefault(1);
        var color = string.IsNullOrEmpty(text) ? null : Color.Parse(text);
        if (color is null)
        {
            return null;
        }

        return typeof(Brush).IsAssignableFrom(targetType) ? new SolidColorBrush(color) : color;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
