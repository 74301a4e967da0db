using Avalonia.Controls;
using Avalonia.Input.Platform;

namespace CaldaDex.Services;

/// <summary>
/// Static helper for writing text to the system clipboard.
/// </summary>
public static class ClipboardUtil
{
    /// <summary>
    /// Sets the clipboard text from an Avalonia control's top-level clipboard.
    /// </summary>
    /// <param name="element">
    /// Any Avalonia <see cref="Control"/> that is attached to a live visual tree;
    /// its <c>TopLevel</c> clipboard is used for the write.
    /// </param>
    /// <param name="text">The string to copy.</param>
    public static async Task SetTextAsync(Control element, string text)
    {
        // Returns null when the control is not attached to a visual tree.
        var topLevel = TopLevel.GetTopLevel(element);
        // With no top level or no clipboard the write is silently skipped; no exception reaches
        // the caller.
        if (topLevel?.Clipboard is { } clipboard)
        {
            await clipboard.SetTextAsync(text);
        }
    }
}
