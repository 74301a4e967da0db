/*
 * Holds an account's public key, name and icon as read-only values assigned once by the
 * constructor; nothing checks them, so null or empty strings pass through unchanged.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CaldaDex.Services.BrileVo;
using CaldaDex.Services.Mcp;
using CaldaDex.Services.Mcp.Attributes;
using Avalonia.Controls.ApplicationLifetimes;

namespace CaldaDex.ViewModels.Dialogs;

/// <summary>
/// Account summary for selection
/// </summary>
public class AccountSummary
{
    public string PublicKey { get; }
    public string Name { get; }
    public string Icon { get; }

    public AccountSummary(string publicKey, string name, string icon)
    {
        PublicKey = publicKey;
        Name = name;
        Icon = icon;
    }
}
