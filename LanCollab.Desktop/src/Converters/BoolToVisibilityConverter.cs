/*
 * Three converters turn a bool into a Visibility, a double or a GridLength. The last two take the
 * true or false half of a "T|F" parameter, and fall back to a fixed value when the parameter or
 * the input does not fit that shape.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace LanCollab.Desktop.Converters;

/// <summary>Maps a boolean value to visibility; use "Inverted" parameter to invert.</summary>
[ValueConversion(typeof(bool), typeof(Visibility))]
public class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null and any value that is not a bool count as false, which gives Collapsed rather than
        // Hidden.
        var flag = value is bool b && b;
        // The match is exact and case-sensitive, and any other parameter leaves the flag as it is.
        if (parameter?.ToString() == "Inverted") flag = !flag;
        return flag ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Hidden and Collapsed both come back as false, so a round trip turns Hidden into
        // Collapsed.
        var flag = value is Visibility v && v == Visibility.Visible;
        if (parameter?.ToString() == "Inverted") flag = !flag;
        return flag;
    }
}

/// <summary>Maps a boolean to a double using a "T|F" parameter (e.g. "500|900").</summary>
[ValueConversion(typeof(bool), typeof(double))]
public class BoolToDoubleConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (parameter is string p && value is bool flag)
        {
            var parts = p.Split('|');
            // With "500|900", true parses 500 and false parses 900 under the invariant culture, so
            // '.' is the decimal mark. Three parts, an unparsable half or a non-bool value returns
            // 20 instead.
            if (parts.Length == 2 && double.TryParse(
                    flag ? parts[0] : parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var size)) return size;
        }
        return 20D;
    }

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}

/// <summary>Maps a boolean to a GridLength using a "T|F" parameter (e.g. "500|0").</summary>
[ValueConversion(typeof(bool), typeof(GridLength))]
public class BoolToGridLengthConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (parameter is string p && value is bool flag)
        {
            var parts = p.Split('|');
            if (parts.Length == 2 && double.TryParse(
                    flag ? parts[0] : parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var width))
                return new GridLength(width);
        }
        // Parsing works as in BoolToDoubleConverter, and the fallback here is a pixel width of 88.
        return new GridLength(88);
    }

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}
