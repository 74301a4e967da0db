using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace CaldaDex.Converters
{
    /// <summary>
    /// Converter to map a string to true when it is neither null nor empty
    /// </summary>
    public class StringToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object? parameter, CultureInfo? culture)
        {
            return !string.IsNullOrEmpty(value as string);
        }

        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo? culture)
        {
            throw new NotImplementedException();
        }
    }
}
