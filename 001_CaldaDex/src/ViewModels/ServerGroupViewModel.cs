using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CaldaDex.ViewModels;

/// <summary>
/// ViewModel for server groups in the library page
/// </summary>
public partial class ServerGroupViewModel : ObservableObject
{
    /// <summary>
    /// Gets the server name
    /// </summary>
    public string Name { get; }
    
    /// <summary>
    /// Gets the server description
    /// </summary>
    public string Description { get; }
    
    /// <summary>
    /// Gets the server URL if available
    /// </summary>
    public string? ServerUrl { get; }
    
    /// <summary>
    /// Gets whether this server has a URL that can be opened
    /// </summary>
    public bool HasServerUrl => !string.IsNullOrEmpty(ServerUrl);
    
    /// <summary>
    /// Gets the list of services for this server
    /// </summary>
    public ObservableCollection<ServiceViewModel> Services { get; }
    
    /// <summary>
    /// Gets the number of services for this server
    /// </summary>
    public int ServiceCount => Services.Count;
    
    /// <summary>
    /// Gets the service count display string
    /// </summary>
    public string ServiceCountDisplay => ServiceCount == 1 ? "1 service" : $"{ServiceCount} services";
    
    public ServerGroupViewModel(string name, string description, string? serverUrl = null)
    {
        Name = name;
        Description = description;
        ServerUrl = serverUrl;
        // Services starts empty and is filled by the caller. ServiceCount only reflects it when
        // read.
        Services = new ObservableCollection<ServiceViewModel>();
    }
    
    public static ServerGroupViewModel CreateFromServerUrl(string serverUrl)
    {
        // A bare URL serves as both the display name and the openable URL.
        return new ServerGroupViewModel(serverUrl, "Public server", serverUrl);
    }
    
    [RelayCommand]
    private void OpenServerUrl()
    {
        // This mirrors HasServerUrl, so a view can hide the action whenever this would do nothing.
        if (string.IsNullOrEmpty(ServerUrl)) return;
        
        // UseShellExecute must be true for the OS to open a URL with its default handler. Any
        // failure is swallowed, so nothing is shown to the user.
        try
        {
            // Open URL in default browser
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = ServerUrl,
                UseShellExecute = true
            });
        }
        catch
        {
            // Ignore errors when trying to open URL
        }
    }
}
