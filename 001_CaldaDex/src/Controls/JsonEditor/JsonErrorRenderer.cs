/*
 * Draws red zigzag underlines under JSON error spans in an AvaloniaEdit text view. Callers replace
 * the error list through SetErrors, and the editor calls Draw on each render. Draw maps each
 * error's line and column to document offsets, asks BackgroundGeometryBuilder for the on-screen
 * rectangles of that span, and strokes a wave along the bottom of each rectangle. Errors on lines
 * that are not currently laid out are skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using AvaloniaEdit.Rendering;
using AvaloniaEdit.Document;

namespace CaldaDex.Controls.JsonEditor;

public class JsonErrorRenderer : IBackgroundRenderer
{
    private readonly Pen _errorPen;
    private readonly List<JsonError> _errors = new();

    public JsonErrorRenderer()
    {
        _errorPen = new Pen(new SolidColorBrush(Colors.Red, 1), 1.5);
    }

    public KnownLayer Layer => KnownLayer.Selection;

    /// <summary>
    /// Replaces the whole list rather than appending to it, so an empty sequence clears every
    /// underline at the next draw.
    /// </summary>
    public void SetErrors(IEnumerable<JsonError> errors)
    {
        _errors.Clear();
        _errors.AddRange(errors);
    }

    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        if (!textView.VisualLinesValid || _errors.Count == 0)
            return;

        var visualLines = textView.VisualLines;
        if (visualLines.Count == 0)
            return;

        foreach (var error in _errors)
        {
            try
            {
                var lineNumber = Math.Max(1, Math.Min(error.LineNumber, textView.Document.LineCount));
                var visualLine = visualLines.FirstOrDefault(vl => 
                    vl.FirstDocumentLine.LineNumber <= lineNumber && 
                    vl.LastDocumentLine.LineNumber >= lineNumber);

                if (visualLine == null)
                    continue;

                var documentLine = textView.Document.GetLineByNumber(lineNumber);
                var lineStartOffset = documentLine.Offset;
                var lineEndOffset = documentLine.EndOffset;

                // Treats the column as a zero-based offset from the line start, and spans at least
                // one character, capped at the line end. For a line at offsets 100–120 with column
                // 15 and length 10, the span is 115–120.
                int errorStartOffset = lineStartOffset + Math.Max(0, error.ColumnNumber);
                int errorEndOffset = Math.Min(errorStartOffset + Math.Max(1, error.Length), lineEndOffset);
                
                // Errors whose start falls at or past the line end, such as on an empty line, draw
                // nothing.
                if (errorStartOffset >= lineEndOffset)
                    continue;

                var rects = BackgroundGeometryBuilder.GetRectsForSegment(
                    textView, 
                    new TextSegment { StartOffset = errorStartOffset, EndOffset = errorEndOffset }, 
                    false); // false: don't include line end
                
                foreach (var rect in rects)
                {
                    DrawSquiggle(drawingContext, rect);
                }
            }
            catch
            {
                // Ignore rendering errors if coordinate is out of span
            }
        }
    }

    private void DrawSquiggle(DrawingContext drawingContext, Rect rect)
    {
        // The wave sits one pixel above the rectangle's bottom. It advances 3 px per step and
        // alternates 2 px above and below that baseline. A 10 px wide rectangle gets points at x
        // offsets 3, 6, 9 and 10.
        var y = rect.Bottom - 1;
        var x1 = rect.Left;
        var x2 = rect.Right;

        var pathGeometry = new StreamGeometry();
        using (var ctx = pathGeometry.Open())
        {
            ctx.BeginFigure(new Point(x1, y), false);
            
            bool up = true;
            var x = x1;
            while (x < x2)
            {
                x += 3;
                if (x > x2) x = x2; // Clamp x
                var nextY = up ? y - 2 : y + 2;
                ctx.LineTo(new Point(x, nextY));
                up = !up;
            }
        }

        drawingContext.DrawGeometry(null, _errorPen, pathGeometry);
    }
}

public class JsonError
{
    public int LineNumber { get; set; }
    public int ColumnNumber { get; set; }
    /// <summary>
    /// An error that sets no Length is underlined for up to 10 characters.
    /// </summary>
    public int Length { get; set; } = 10;
    public string Message { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
}
