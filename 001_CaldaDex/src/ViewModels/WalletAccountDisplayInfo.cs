using CaldaDex.Models.Account;

namespace CaldaDex.ViewModels;

/// <summary>
/// A wallet account as offered in an account picker: its key, a label and an icon glyph.
/// </summary>
public class WalletAccountDisplayInfo
{
    public string PublicKey { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public string Alias { get; set; } = string.Empty;

    public AccountManagement ManagementType { get; set; }

    /// <summary>
    /// Icon font glyph shown before the name.
    /// </summary>
    public string Icon { get; set; } = string.Empty;
}
