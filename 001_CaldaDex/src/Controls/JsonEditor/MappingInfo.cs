namespace CaldaDex.Controls.JsonEditor;

/// <summary>
/// A route parameter mapped onto a field of the JSON body template, for highlighting the field
/// and describing it on hover.
/// </summary>
public class MappingInfo
{
    public string ParameterName { get; set; } = string.Empty;

    /// <summary>
    /// Dotted path of the mapped property with array indices, e.g. "messages[0].content".
    /// </summary>
    public string JsonPath { get; set; } = string.Empty;

    public string DataType { get; set; } = string.Empty;

    public bool IsRequired { get; set; }

    public string Description { get; set; } = string.Empty;
}
