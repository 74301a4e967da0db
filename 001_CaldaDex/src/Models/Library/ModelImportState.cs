using System.Text.Json.Serialization;

namespace CaldaDex.Models.Library;

/// <summary>
/// Import completion state recorded in each model's metadata.json.
/// The service writes "Importing" before copy begins and "Complete" after
/// finalization. A directory stuck in "Importing" is an orphan and gets cleaned up
/// at startup.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ModelImportState>))]
public enum ModelImportState
{
    /// <summary>
    /// Complete is value zero, so an unset state reads as Complete. The converter writes names, so
    /// renaming a member breaks existing metadata.json files.
    /// </summary>
    Complete,
    Importing
}
