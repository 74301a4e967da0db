/*
 * Paints a translucent rounded background under given document-offset ranges in an AvaloniaEdit
 * text view. SetMappedRanges replaces the stored ranges. Draw runs on the selection layer: it
 * clamps each range to the current text, skips empty ones and fills them all as one geometry with
 * a single brush. Nothing is drawn until the view's visual lines are valid.
 */
using System;
using System.Collections.Generic;
using Avalonia.Media;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;

namespace CaldaDex.Controls.JsonEditor;

/// <summary>
/// Shades the text ranges (document offsets) of JSON properties that have a parameter mapping.
/// </summary>
public class JsonMappingHighlightRenderer : IBackgroundRenderer
{
    private readonly IBrush _highlightBrush = new SolidColorBrush(Color.FromArgb(70, 86, 156, 214));
    private readonly List<(int Start, int End)> _ranges = new();

    public KnownLayer Layer => KnownLayer.Selection;

    public void SetMappedRanges(IEnumerable<(int Start, int End)> ranges)
    {
        _ranges.Clear();
        _ranges.AddRange(ranges);
    }

    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        if (!textView.VisualLinesValid || _ranges.Count == 0 || textView.Document == null)
            return;

        var documentLength = textView.Document.TextLength;
        var builder = new BackgroundGeometryBuilder { CornerRadius = 2 };

        foreach (var (start, end) in _ranges)
        {
            // Ranges left over from longer text are clamped to the document.
            var segmentStart = Math.Min(Math.Max(0, start), documentLength);
            // Example on 130-character text: start 120 and end 150 give 120..130. Start 140 gives
            // 130..130, which is skipped. An end before its start also collapses to an empty
            // segment.
            var segmentEnd = Math.Min(Math.Max(segmentStart, end), documentLength);
            if (segmentEnd > segmentStart)
            {
                builder.AddSegment(textView, new TextSegment { StartOffset = segmentStart, EndOffset = segmentEnd });
            }
        }

        var geometry = builder.CreateGeometry();
        if (geometry != null)
        {
            drawingContext.DrawGeometry(_highlightBrush, null, geometry);
        }
    }
}
