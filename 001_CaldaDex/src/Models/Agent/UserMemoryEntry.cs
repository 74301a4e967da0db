namespace CaldaDex.Models.Agent;

/// <summary>
/// One fact the agent remembers about the user, e.g. Key "user_name", Value "Ana".
/// </summary>
public class UserMemoryEntry
{
    public string Key { get; set; } = "";
    public string Value { get; set; } = "";
    public DateTime UpdatedAt { get; set; }
}
