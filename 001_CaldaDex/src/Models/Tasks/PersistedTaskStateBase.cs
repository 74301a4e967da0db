using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using CaldaDex.Models.Status;
using CaldaDex.Services.Status;

namespace CaldaDex.Models.Tasks;

/// <summary>
/// Saved state of a persisted task. Serialized as PersistedTaskStateBase, the JSON carries the
/// concrete type's name in "$type", so a state class added anywhere loads back as itself.
/// </summary>
[JsonConverter(typeof(PersistedTaskStateConverter))]
public abstract class PersistedTaskStateBase
{
    /// <summary>
    /// Id of the task this one ran under; set from ParentTask at each checkpoint.
    /// </summary>
    public string? ParentTaskId { get; set; }

    /// <summary>
    /// The task's message history; set from the task's Messages at each checkpoint.
    /// </summary>
    public List<PersistedTaskMessage> Messages { get; set; } = new();

    /// <summary>
    /// True once the task has finished for good; such state is not restored.
    /// </summary>
    public abstract bool IsTerminal { get; }

    /// <summary>
    /// Rebuilds the task (paused) from this state, taking what it needs from the services.
    /// </summary>
    public abstract StatusTaskBase? CreateTask(IServiceProvider serviceProvider);
}

/// <summary>
/// A status message as stored in task state.
/// </summary>
public class PersistedTaskMessage
{
    public DateTime Timestamp { get; set; }
    public string Message { get; set; } = string.Empty;
    public StatusType Type { get; set; }

    public static PersistedTaskMessage FromStatusMessage(StatusMessage message) => new()
    {
        Timestamp = message.Timestamp,
        Message = message.Message,
        Type = message.Type
    };

    public StatusMessage ToStatusMessage() => new()
    {
        Timestamp = Timestamp,
        Message = Message,
        Type = Type
    };
}

/// <summary>
/// Writes a state's own properties after a "$type" entry naming its class ("Full.Name, Assembly"),
/// and reads it back as that class.
/// </summary>
public class PersistedTaskStateConverter : JsonConverter<PersistedTaskStateBase>
{
    private const string TypePropertyName = "$type";

    public override PersistedTaskStateBase? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var document = JsonDocument.ParseValue(ref reader);
        var typeName = document.RootElement.GetProperty(TypePropertyName).GetString()!;
        var type = Type.GetType(typeName, throwOnError: true)!;
        if (!typeof(PersistedTaskStateBase).IsAssignableFrom(type))
        {
            throw new JsonException($"{typeName} is not a task state");
        }

        return (PersistedTaskStateBase?)document.RootElement.Deserialize(type, options);
    }

    public override void Write(Utf8JsonWriter writer, PersistedTaskStateBase value, JsonSerializerOptions options)
    {
        var type = value.GetType();
        using var document = JsonSerializer.SerializeToDocument(value, type, options);

        writer.WriteStartObject();
        writer.WriteString(TypePropertyName, $"{type.FullName}, {type.Assembly.GetName().Name}");
        foreach (var property in document.RootElement.EnumerateObject())
        {
            property.WriteTo(writer);
        }
        writer.WriteEndObject();
    }
}
