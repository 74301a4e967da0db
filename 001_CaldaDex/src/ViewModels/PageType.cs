namespace CaldaDex.ViewModels;

/// <summary>
/// Enumeration of the different pages that can be navigated to
/// </summary>
public enum PageType
{
    /// <summary>
    /// Wallet management page for creating, importing, and managing accounts
    /// </summary>
    Wallet,
        
    /// <summary>
    /// Server management page for managing cloud compute nodes
    /// </summary>
    Servers,
        
    /// <summary>
    /// ML Models management page for browsing, uploading, and deploying machine learning models
    /// </summary>
    MLModels,
        
    /// <summary>
    /// Service management page for configuring BrileVo services and their pricing
    /// </summary>
    Services,
        
    /// <summary>
    /// Marketplace browsing page for discovering and connecting to servers
    /// </summary>
    MarketplaceBrowse,
        
    /// <summary>
    /// Your Access page for managing consumer subscriptions and API access
    /// </summary>
    YourAccess,
        
    /// <summary>
    /// Hugging Face browser page for discovering models from Hugging Face Hub
    /// </summary>
    HuggingFace,
        
    /// <summary>
    /// Settings page for hosting onramps, RPC nodes, and local node toggle
    /// </summary>
    Settings,

    /// <summary>
    /// Service configuration exerciser page for testing existing service implementations after STX payment automation. This is just a temporary page, purely to verify you've configured a service correctly
    /// </summary>
    TestServiceConfig,

    /// <summary>
    /// Clusters page displaying hosted machine instances and datacenters
    /// </summary>
    Clusters,
}
