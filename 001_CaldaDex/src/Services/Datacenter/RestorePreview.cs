namespace CaldaDex.Services.Datacenter;

/// <summary>
/// What a restore would bring back: the local Ollama engine and the cloud resources.
/// </summary>
public class RestorePreview
{
    public bool HasLocalOllama { get; init; }

    public IReadOnlyList<RestorePreviewResourceItem> CloudResources { get; init; } = Array.Empty<RestorePreviewResourceItem>();

    public int CloudNewCount => CloudResources.Count(r => !r.AlreadyRestored && r.IsNewResource);

    public int CloudExistingCount => CloudResources.Count(r => !r.AlreadyRestored && !r.IsNewResource);

    /// <summary>Cloud items still to restore, plus one for the local engine.</summary>
    public int TotalResources => CloudNewCount + CloudExistingCount + (HasLocalOllama ? 1 : 0);

    public bool HasResources => TotalResources > 0;

    /// <summary>
    /// The cloud items still to restore followed by the local engine; in reverse order the local
    /// engine comes first.
    /// </summary>
    public IEnumerable<InferenceResource> OrderedResources(bool emitInReverseOrder)
    {
        var ordered = CloudResources
            .Where(r => !r.AlreadyRestored)
            .Select(r => new InferenceResource(r.Name, IsLocal: false, r.IsNewResource))
            .ToList();
        if (HasLocalOllama)
            ordered.Add(InferenceResource.LocalEngine);
        if (emitInReverseOrder)
            ordered.Reverse();
        return ordered;
    }
}
