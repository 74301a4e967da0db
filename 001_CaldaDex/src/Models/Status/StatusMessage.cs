/*
 * Holds one timestamped entry of a status task's log along with its StatusType. It derives a time
 * string, an icon glyph and a color from those values, choosing each by switching on Type.
 */
using System;
using CaldaDex.Services.Status;

namespace CaldaDex.Models.Status;

/// <summary>
/// Represents a message in a status task
/// </summary>
public class StatusMessage
{
    public DateTime Timestamp { get; set; }
    public string Message { get; set; } = string.Empty;
    public StatusType Type { get; set; }

    /// <summary>
    /// Uses 24-hour hours. StatusTask stamps entries with DateTime.UtcNow, so the time shown is
    /// UTC.
    /// </summary>
    public string TimeDisplay => Timestamp.ToString("HH:mm:ss");

    public string Icon
    {
        get
        {
            // Any Type outside the four listed values gets the same glyph as Info.
            return Type switch
            {
                StatusType.Success => "\uf00c", // check
                StatusType.Error => "\uf00d", // times
                StatusType.Warning => "\uf071", // warning
                StatusType.Info => "\uf05a", // info
                _ => "\uf05a"
            };
        }
    }

    public string Color
    {
        get
        {
            // Unlisted types get a fallback color that differs from all four listed ones.
            return Type switch
            {
                StatusType.Success => "#10B981",
                StatusType.Error => "#EF4444",
                StatusType.Warning => "#F59E0B",
                StatusType.Info => "#3B82F6",
                _ => "#6B7280"
            };
        }
    }
}
