using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace CaldaDex.Converters
{
    /// <summary>
    /// Shared test for the expiration converters: the value is an IsExpired flag, or an
    /// expiration text that reads "Expired" once the time is up.
    /// </summary>
    internal static class Expiration
    {
        public static bool IsExpired(object? value) =>
            value is true || string.Equals(value as string, "Expired", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Red border once expired, amber while the countdown runs.
    /// </summary>
    public class ExpirationToBorderConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo? culture)
        {
            return new SolidColorBrush(Color.Parse(Expiration.IsExpired(value) ? "#EF4444" : "#F59E0B"));
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo? culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Pale red background once expired, pale green while valid.
    /// </summary>
    public class ExpirationToBackgroundConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo? culture)
        {
            return new SolidColorBrush(Color.Parse(Expiration.IsExpired(value) ? "#FEE2E2" : "#D1FAE5"));
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo? culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Text colour: red once expired, green while valid.
    /// </summary>
    public class ExpirationToColorConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo? culture)
        {
            return new SolidColorBrush(Color.Parse(Expiration.IsExpired(value) ? "#DC2626" : "#059669"));
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo? culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Background of the expiry notice: pale red once expired, pale amber before.
    /// </summary>
    public class ExpirationToWarningBackgroundConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo? culture)
        {
            return new SolidColorBrush(Color.Parse(Expiration.IsExpired(value) ? "#FEE2E2" : "#FEF3C7"));
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo? culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Text of the expiry notice, from the remaining-time text.
    /// </summary>
    public class ExpirationToWarningTextConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo? culture)
        {
            return Expiration.IsExpired(value) ? "Quote expired" : $"Quote expires in {value}";
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo? culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Joins several bound values into one command parameter: a tuple of the first two.
    /// </summary>
    public class TupleConverter : IMultiValueConverter
    {
        public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        {
            return Tuple.Create(values.Count > 0 ? values[0] : null, values.Count > 1 ? values[1] : null);
        }
    }
}
