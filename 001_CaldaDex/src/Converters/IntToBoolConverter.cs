using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace CaldaDex.Converters
{
    /// <summary>
    /// Converter to map a count to true when it is greater than zero
    /// </summary>
    public class IntToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object? parameter, CultureInfo? culture)
        {
            return value is int count && count > 0;
        }

        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo? culture)
        {
            throw new NotImplementedException();
        }
    }
}
