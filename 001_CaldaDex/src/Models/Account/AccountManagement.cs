namespace CaldaDex.Models.Account;

/// <summary>
/// Represents whether an account is managed (has keypair) or watch-only
/// </summary>
public enum AccountManagement
{
    /// <summary>
    /// Account with keypair (private key stored locally)
    /// </summary>
    Managed,
    
    /// <summary>
    /// Watch-only account (only public key, limited functionality)
    /// </summary>
    WatchOnly
}
