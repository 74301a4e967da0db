namespace CaldaDex.Services.Datacenter;

/// <summary>
/// One cloud resource in a <see cref="RestorePreview"/>.
/// </summary>
public class RestorePreviewResourceItem
{
    public string Name { get; init; } = string.Empty;

    /// <summary>True when restoring creates the resource, false when it updates an existing one.</summary>
    public bool IsNewResource { get; init; }

    /// <summary>Already-restored items are left out of the counts and the ordered list.</summary>
    public bool AlreadyRestored { get; init; }
}
