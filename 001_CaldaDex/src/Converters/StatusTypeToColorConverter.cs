/*
 * Turns a StatusType value into a brush for an Avalonia binding. It first looks up a named brush
 * in the running application's resources, and only builds a fixed-color brush when that lookup
 * fails.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using CaldaDex.Services.Status;

namespace CaldaDex.Converters
{
    /// <summary>
    /// Converter to map StatusType to color brushes
    /// </summary>
    public class StatusTypeToColorConverter : IValueConverter
    {
        /// <summary>
        /// Any StatusType without a listed case maps to the TertiaryTextBrush key and the last
        /// fallback color, not to gray.
        /// </summary>
        public object Convert(object value, Type targetType, object? parameter, CultureInfo? culture)
        {
            if (value is StatusType status)
            {
                // Try to get theme-aware resource first
                var resourceKey = status switch
                {
                    StatusType.Success => "SuccessBrush",
                    StatusType.Error => "ErrorBrush",
                    StatusType.Warning => "WarningBrush",
                    StatusType.Info => "InfoBrush",
                    _ => "TertiaryTextBrush"
                };
                
                // When no Application is running, the comparison with true fails, so the method
                // skips to the fixed-color fallback.
                if (Avalonia.Application.Current?.Resources.TryGetResource(resourceKey, null, out var resource) == true)
                {
                    return resource;
                }
                
                // Fallback to hardcoded colors if theme resources not available
                return status switch
                {
                    StatusType.Success => new SolidColorBrush(Avalonia.Media.Color.Parse("#10B981")),
                    StatusType.Error => new SolidColorBrush(Avalonia.Media.Color.Parse("#EF4444")),
                    StatusType.Warning => new SolidColorBrush(Avalonia.Media.Color.Parse("#F59E0B")),
                    StatusType.Info => new SolidColorBrush(Avalonia.Media.Color.Parse("#3B82F6")),
                    _ => new SolidColorBrush(Avalonia.Media.Color.Parse("#6B7280"))
                };
            }
            // Input that is not a StatusType, including null, always gets gray.
            return Brushes.Gray;
        }

        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo? culture)
        {
            // Calling this throws, so bindings that use this converter must stay one-way.
            throw new NotImplementedException();
        }
    }
}
