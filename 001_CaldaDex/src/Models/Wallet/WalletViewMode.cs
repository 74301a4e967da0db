namespace CaldaDex.Models.Wallet;

/// <summary>
/// How the wallet page is shown. AppSettings stores the member's name.
/// </summary>
public enum WalletViewMode
{
    Standard,
    Simplified
}
