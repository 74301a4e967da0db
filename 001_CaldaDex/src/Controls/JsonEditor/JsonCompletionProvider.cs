/*
 * Offers JSON completions in the editor from a schema by reading only the text before the caret.
 * ScanContainers scans that text character by character and returns the chain of open objects and
 * arrays, plus the property whose value comes next. ResolveSchema walks the schema down that
 * chain. GetCompletions then offers property names or enum and boolean values for that spot. The
 * only state is the schema. Each JsonCompletionData replaces the completion segment with its
 * insert text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using AvaloniaEdit.CodeCompletion;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using NJsonSchema;

namespace CaldaDex.Controls.JsonEditor;

/// <summary>
/// Suggests property names (after "{", "," or an opening quote there) and enum or boolean values
/// (after ":") from the JSON schema, at the object the caret is in.
/// </summary>
public class JsonCompletionProvider
{
    private readonly JsonSchema _schema;

    public JsonCompletionProvider(JsonSchema schema)
    {
        _schema = schema;
    }

    public IEnumerable<ICompletionData> GetCompletions(TextDocument document, int offset)
    {
        // An offset past the end of the document is clamped, so the slice never overruns.
        var text = document.GetText(0, Math.Min(offset, document.TextLength));

        // Context from the characters just before the caret: an opening quote just typed, then the
        // last non-blank character.
        var i = text.Length - 1;
        // When the caret follows a quote, that quote is skipped here, and the insert texts below
        // then leave out their own opening quote.
        var inQuote = i >= 0 && text[i] == '"';
        if (inQuote) i--;
        while (i >= 0 && char.IsWhiteSpace(text[i])) i--;
        // Empty or all-blank text before the caret offers nothing.
        if (i < 0) return Array.Empty<ICompletionData>();

        // The slice stops at the context character, so a trailing quote is not scanned as the
        // start of a string.
        var (containers, pendingKey) = ScanContainers(text[..(i + 1)]);
        var objectSchema = ResolveSchema(containers);
        if (objectSchema == null) return Array.Empty<ICompletionData>();

        if (text[i] == '{' || text[i] == ',')
        {
            // For a property "model", this inserts "model": with its opening quote, or model":
            // after a typed quote.
            return objectSchema.ActualProperties
                .Select(p => (ICompletionData)new JsonCompletionData(
                    p.Key, (inQuote ? "" : "\"") + p.Key + "\": ", p.Value.Description))
                .ToList();
        }

        if (text[i] == ':' && pendingKey != null)
        {
            var valueSchema = ChildSchema(objectSchema, pendingKey);
            if (valueSchema == null) return Array.Empty<ICompletionData>();

            if (valueSchema.Enumeration.Count > 0)
            {
                return valueSchema.Enumeration
                    .Where(v => v != null)
                    .Select(v => (ICompletionData)new JsonCompletionData(
                        v.ToString()!, v is string ? (inQuote ? "" : "\"") + v + "\"" : v.ToString()!, valueSchema.Description))
                    .ToList();
            }

            // true and false are unquoted, so they are not offered inside a quote.
            if (valueSchema.Type.HasFlag(JsonObjectType.Boolean) && !inQuote)
            {
                return new List<ICompletionData>
                {
                    new JsonCompletionData("true", "true", valueSchema.Description),
                    new JsonCompletionData("false", "false", valueSchema.Description)
                };
            }
        }

        return Array.Empty<ICompletionData>();
    }

    /// <summary>
    /// The open containers from the root inward, each with the property name it is the value of
    /// (null for the root and array elements), and the property whose value comes next, if any.
    /// </summary>
    private static (List<(string? Name, bool IsArray)> Containers, string? PendingKey) ScanContainers(string text)
    {
        var containers = new List<(string? Name, bool IsArray)>();
        string? lastString = null;
        string? pendingKey = null;

        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            switch (c)
            {
                case '"':
                    var start = i + 1;
                    i++;
                    while (i < text.Length && text[i] != '"')
                    {
                        // A backslash skips the next character, so an escaped quote does not end
                        // the string.
                        if (text[i] == '\\') i++;
                        i++;
                    }
                    // An unterminated string runs to the end of the text; Math.Min keeps the slice
                    // in range even after a trailing backslash.
                    lastString = text[start..Math.Min(i, text.Length)];
                    break;
                case ':':
                    // The key is the last string read before the colon. For {"a": { the containers
                    // become (null, object) and ("a", object).
                    pendingKey = lastString;
                    break;
                case '{':
                case '[':
                    // The new container records the key it is the value of; inside an array that
                    // key is null.
                    containers.Add((pendingKey, c == '['));
                    pendingKey = null;
                    break;
                case '}':
                case ']':
                    if (containers.Count > 0) containers.RemoveAt(containers.Count - 1);
                    pendingKey = null;
                    break;
                case ',':
                    pendingKey = null;
                    break;
            }
        }

        return (containers, pendingKey);
    }

    private JsonSchema? ResolveSchema(List<(string? Name, bool IsArray)> containers)
    {
        if (containers.Count == 0) return null;

        // The first container is the document itself.
        var schema = _schema.ActualSchema;
        // Each step descends from the parent container. For
        // [(null,obj),("messages",arr),(null,obj)], step 1 takes the "messages" property and step
        // 2 takes that array's item schema.
        for (var k = 1; k < containers.Count && schema != null; k++)
        {
            schema = containers[k - 1].IsArray
                ? schema.Item?.ActualSchema
                : ChildSchema(schema, containers[k].Name ?? string.Empty);
        }

        // A caret directly inside an array has no object to complete, so nothing is returned.
        return containers[^1].IsArray ? null : schema;
    }

    private static JsonSchema? ChildSchema(JsonSchema objectSchema, string name)
    {
        // A declared property wins; otherwise the additionalProperties schema is used, or null
        // when neither exists.
        if (objectSchema.ActualProperties.TryGetValue(name, out var property))
            return property.ActualSchema;

        return objectSchema.AdditionalPropertiesSchema?.ActualSchema;
    }
}

/// <summary>
/// One completion entry: shown and filtered by its text, inserting the JSON it stands for.
/// </summary>
public class JsonCompletionData : ICompletionData
{
    private readonly string _insertText;

    public JsonCompletionData(string text, string insertText, string? description)
    {
        Text = text;
        _insertText = insertText;
        Description = description;
    }

    public IImage? Image => null;

    public string Text { get; }

    public object Content => Text;

    public object? Description { get; }

    public double Priority => 0;

    public void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs)
    {
        // The segment holds what the user has typed so far, and the whole of it is replaced by the
        // insert text.
        textArea.Document.Replace(completionSegment, _insertText);
    }
}
