using CommunityToolkit.Mvvm.ComponentModel;

namespace CaldaDex.ViewModels;

/// <summary>
/// One bubble of the Concierge chat. Content grows while the reply streams in.
/// </summary>
public partial class ChatMessageViewModel : ObservableObject
{
    /// <summary>
    /// "user", "assistant" or "tool".
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsUser))]
    [NotifyPropertyChangedFor(nameof(IsAssistant))]
    [NotifyPropertyChangedFor(nameof(IsToolActivity))]
    private string _role = "";

    [ObservableProperty]
    private string _content = "";

    public bool IsUser => Role == "user";

    public bool IsAssistant => Role == "assistant";

    public bool IsToolActivity => Role == "tool";

    /// <summary>
    /// Appends a streamed piece of text.
    /// </summary>
    public void AppendContent(string text)
    {
        Content += text;
    }
}
