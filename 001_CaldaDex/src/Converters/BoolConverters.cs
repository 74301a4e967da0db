using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace CaldaDex.Converters
{
    /// <summary>
    /// Converter to map a bool to a check or cross emoji
    /// </summary>
    public class BoolToEmojiConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object? parameter, CultureInfo? culture)
        {
            return value is true ? "✅" : "❌";
        }

        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo? culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Converter to map a bool to text. The parameter may give "TrueText|FalseText"; without it
    /// the texts are "Yes" and "No".
    /// </summary>
    public class BoolToTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object? parameter, CultureInfo? culture)
        {
            var texts = (parameter as string ?? "Yes|No").Split('|');
            return value is true ? texts[0] : texts.Length > 1 ? texts[1] : string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo? culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Converter to map a bool to a green (true) or red (false) brush
    /// </summary>
    public class BoolToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object? parameter, CultureInfo? culture)
        {
            return value is true
                ? new SolidColorBrush(Color.Parse("#10B981"))
                : new SolidColorBrush(Color.Parse("#EF4444"));
        }

        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo? culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Converter to map a has-unsaved-changes flag to a notice (empty when everything is saved)
    /// </summary>
    public class BoolToUnsavedConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object? parameter, CultureInfo? culture)
        {
            return value is true ? "Unsaved changes" : string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo? culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Converter to map IsExpanded to a Font Awesome chevron: down when expanded, right when
    /// collapsed
    /// </summary>
    public class BoolToArrowConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object? parameter, CultureInfo? culture)
        {
            return value is true ? "\uF078" : "\uF054"; // Font Awesome chevron-down / chevron-right
        }

        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo? culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Converter to map a visible flag to a height: the parameter's height (or Auto without one)
    /// when true, 0 when false
    /// </summary>
    public class BoolToHeightConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object? parameter, CultureInfo? culture)
        {
            if (value is not true)
            {
                return 0.0;
            }
            return double.TryParse(parameter?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var height)
                ? height
                : double.NaN;
        }

        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo? culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Converter to map IsExpanded to the Font Awesome glyph of the expand/collapse button
    /// </summary>
    public class BoolToExpandIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object? parameter, CultureInfo? culture)
        {
            return value is true ? "\uF077" : "\uF078"; // Font Awesome chevron-up / chevron-down
        }

        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo? culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Converter to map IsExpanded to the tooltip of the expand/collapse button
    /// </summary>
    public class BoolToExpandTooltipConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object? parameter, CultureInfo? culture)
        {
            return value is true ? "Collapse" : "Expand";
        }

        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo? culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Converter to map a can-close flag to the close button's colour: red when it can close,
    /// gray otherwise
    /// </summary>
    public class BoolToCloseColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object? parameter, CultureInfo? culture)
        {
            return value is true
                ? new SolidColorBrush(Color.Parse("#EF4444"))
                : new SolidColorBrush(Color.Parse("#6B7280"));
        }

        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo? culture)
        {
            throw new NotImplementedException();
        }
    }
}
