namespace CaldaDex.Models.Library;

public class ModelTag
{
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Tag lists are shown and joined as their names.
    /// </summary>
    public override string ToString() => Name;
}
