using CommunityToolkit.Mvvm.ComponentModel;

namespace CaldaDex.ViewModels;

/// <summary>
/// Provides base implementations of the properties that are common to all of our ViewModels.
/// </summary>
public class ViewModelBase : ObservableObject
{
    /// <summary>
    /// Quick access for derived classes to determine if we should enable the back button for this view.
    /// </summary>
    public virtual bool BackEnabled => true;

    /// <summary>
    /// Quick access for derived classes to determine if we should show the refresh button
    /// </summary>
    public virtual bool HideRefreshButton => false;

    /// <summary>
    /// Page title shown in the dashboard page card
    /// </summary>
    public virtual string PageName => this.GetType().Name.Replace("ViewModel", "");

    /// <summary>
    /// Page description shown in the dashboard page card
    /// </summary>
    public virtual string PageDescription => string.Empty;
}
