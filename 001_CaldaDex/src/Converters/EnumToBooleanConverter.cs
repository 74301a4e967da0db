using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace CaldaDex.Converters
{
    /// <summary>
    /// Converter to map a value (enum, string or number) to true when its text equals the
    /// ConverterParameter, ignoring case
    /// </summary>
    public class EnumToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object? parameter, CultureInfo? culture)
        {
            return value != null && string.Equals(value.ToString(), parameter?.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo? culture)
        {
            throw new NotImplementedException();
        }
    }
}
