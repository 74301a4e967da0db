using System;
using System.Globalization;
using Avalonia.Data.Converters;
using CaldaDex.Services.Status;

namespace CaldaDex.Converters
{
    /// <summary>
    /// Converter to map StatusType to icon unicode characters
    /// </summary>
    public class StatusTypeToIconConverter : IValueConverter
    {
        /// <summary>
        /// The glyphs only show as icons when the target uses a font that defines these code
        /// points.
        /// </summary>
        public object Convert(object value, Type targetType, object? parameter, CultureInfo? culture)
        {
            if (value is StatusType status)
            {
                // Unknown status values fall back to the info glyph, matching the non-status
                // default below.
                return status switch
                {
                    StatusType.Success => "\uF00C", // Font Awesome check
                    StatusType.Error => "\uF00D", // Font Awesome times
                    StatusType.Warning => "\uF071", // Font Awesome exclamation triangle
                    StatusType.Info => "\uF05A", // Font Awesome info circle
                    _ => "\uF05A"
                };
            }
            return "\uF05A";
        }

        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo? culture)
        {
            throw new NotImplementedException();
        }
    }
}
