namespace CaldaDex.Services.Datacenter;

/// <summary>
/// One resource to restore, in the order <see cref="RestorePreview.OrderedResources"/> emits them.
/// </summary>
public sealed record InferenceResource(string Name, bool IsLocal, bool IsNewResource)
{
    /// <summary>The local Ollama engine.</summary>
    public static InferenceResource LocalEngine { get; } = new("ollama", IsLocal: true, IsNewResource: false);
}
