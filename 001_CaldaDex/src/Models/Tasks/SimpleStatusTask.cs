namespace CaldaDex.Models.Tasks;

/// <summary>
/// A status task without a result, driven from outside through its properties and messages (the
/// main status line is one).
/// </summary>
public class SimpleStatusTask : StatusTaskBase
{
    public SimpleStatusTask(string id, string title)
        : base(id, title)
    {
    }
}
