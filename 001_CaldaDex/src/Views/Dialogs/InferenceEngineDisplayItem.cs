namespace CaldaDex.Views.Dialogs;

/// <summary>
/// A cloud inference engine in a restore preview.
/// </summary>
public partial class InferenceEngineDisplayItem
{
    public string Name { get; init; } = string.Empty;
    public bool IsNewResource { get; init; }
}
