/*
 * Binding converters that turn a value into a bool, a colour or one of two strings. They cover
 * bool negation, a check that a string is not empty, fixed colour pairs for a connection dot and a
 * selected chart-type button, and a choice from a two-part parameter. All but InverseBoolConverter
 * convert one way only and throw NotSupportedException when asked to convert back.
 */
using System.Globalization;

namespace MT4Platform.Mobile.Converters;

public class InverseBoolConverter : IValueConverter
{
    /// <summary>
    /// Anything but a boxed true, null included, gives true. ConvertBack negates the same way, so a
    /// two-way binding round-trips.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not true;
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not true;
}

public class NotEmptyConverter : IValueConverter
{
    /// <summary>
    /// A value that is null or not a string counts as empty.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => !string.IsNullOrEmpty(value as string);
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>Connection dot: green when connected, red otherwise.</summary>
public class BoolToColorConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is true ? Color.FromArgb("#22C55E") : Color.FromArgb("#EF4444");
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>Background of the selected chart-type button.</summary>
public class BoolToActiveBgConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is true ? Color.FromArgb("#1D4ED8") : Color.FromArgb("#141B24");
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>Text colour of the selected chart-type button.</summary>
public class BoolToActiveFgConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is true ? Colors.White : Color.FromArgb("#94A3B8");
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>ConverterParameter "a|b": true gives a, false gives b.</summary>
public class BoolToStrConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var parts = (parameter as string ?? "").Split('|');
        // "Buy|Sell" gives "Buy" for true and "Sell" for false. A parameter without '|' gives
        // itself for both values, and no parameter gives "".
        return value is true ? parts[0] : parts[^1];
    }
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
