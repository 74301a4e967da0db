using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using CaldaDex.Models.Account;

namespace CaldaDex.ViewModels
{
    /// <summary>
    /// View model for account display data
    /// </summary>
    public abstract class AccountViewModel
    {
        /// <summary>
        /// Full public key of the account
        /// </summary>
        public abstract string PublicKey { get; }
        
        /// <summary>
        /// Truncated public key for display purposes
        /// </summary>
        public string TruncatedPublicKey
        {
            // Keys of 10 characters or fewer are returned whole. Longer keys keep their first and
            // last four characters, so a 56-character key becomes 4 + 5 dots + 4 = 13 characters.
            get
            {
                // A null PublicKey from an override throws here, because nothing checks it before
                // Length is read.
                return PublicKey.Length > 10 
                    ? $"{PublicKey[..4]}.....{PublicKey[^4..]}"
                    : PublicKey;
            }
        }
        
        /// <summary>
        /// Account name or alias
        /// </summary>
        public abstract string Name { get; }
        
        /// <summary>
        /// Balance in XLM
        /// </summary>
        public abstract decimal Balance { get; }
        
        /// <summary>
        /// Balance converted to USD
        /// </summary>
        public decimal BalanceUsd
        {
            get
            {
                // Fixed conversion rate
                const decimal xlmToUsd = 0.50m;
                // The rate is a constant, so BalanceUsd moves only with Balance and never with a
                // market price. For example, 120 XLM gives 60.00.
                return Balance * xlmToUsd;
            }
        }
        
        /// <summary>
        /// USDc balance in the account
        /// </summary>
        public abstract decimal UsdcBalance { get; }
        
        /// <summary>
        /// EURc balance in the account
        /// </summary>
        public abstract decimal EurcBalance { get; }
        
        /// <summary>
        /// Whether this account is currently active for transactions
        /// </summary>
        public abstract bool IsActive { get; }
        
        /// <summary>
        /// FontAwesome icon for the account type
        /// </summary>
        public abstract string Icon { get; }
        
        /// <summary>
        /// Background color for the account icon
        /// </summary>
        public abstract string BackgroundColor { get; }
        
        /// <summary>
        /// Account management type (Managed or Watch-only)
        /// </summary>
        public abstract AccountManagement ManagementType { get; }
        
        /// <summary>
        /// Whether this account has a USDC trustline
        /// </summary>
        public abstract bool HasUsdcTrustline { get; }
        
        /// <summary>
        /// Whether this account has an EURC trustline
        /// </summary>
        public abstract bool HasEurcTrustline { get; }
        
        /// <summary>
        /// Formatted USDc balance for display - shows actual amount or 0.00 if no trustline
        /// </summary>
        public string FormattedUsdcBalance
        {
            // When there is no trustline the text is "0.00" even if UsdcBalance holds another
            // value. The opacity and foreground properties are what tell the user the asset is
            // inactive.
            get
            {
                if (!HasUsdcTrustline)
                    return "0.00"; // No trustline = show 0.00 (not active yet)
                
                // Zero and negative balances both show as "0.00". Positive balances are rounded to
                // two decimals, so 0.004 also shows as "0.00".
                return UsdcBalance > 0 ? $"{UsdcBalance:F2}" : "0.00";
            }
        }
        
        /// <summary>
        /// Formatted EURc balance for display - shows actual amount or 0.00 if no trustline
        /// </summary>
        public string FormattedEurcBalance  
        {
            // This follows the same rules as FormattedUsdcBalance, but uses the EURC trustline and
            // balance.
            get
            {
                if (!HasEurcTrustline)
                    return "0.00"; // No trustline = show 0.00 (not active yet)
                
                // Zero and negative balances show as "0.00", and positive amounts are rounded to
                // two decimals.
                return EurcBalance > 0 ? $"{EurcBalance:F2}" : "0.00";
            }
        }
        
        /// <summary>
        /// Opacity for USDC display (dull if no trustline)
        /// </summary>
        public double UsdcOpacity => HasUsdcTrustline ? 1.0 : 0.4;
        
        /// <summary>
        /// Opacity for EURC display (dull if no trustline)
        /// </summary>
        public double EurcOpacity => HasEurcTrustline ? 1.0 : 0.4;
        
        /// <summary>
        /// Foreground color for USDC display (theme-aware: dark when balance shows, dimmed when inactive)
        /// </summary>
        public string UsdcForeground => HasUsdcTrustline ? 
            GetCurrentThemeColor("PrimaryTextBrush") : 
            GetCurrentThemeColor("TertiaryTextBrush");
        
        /// <summary>
        /// Foreground color for EURC display (theme-aware: dark when balance shows, dimmed when inactive)
        /// </summary>
        public string EurcForeground => HasEurcTrustline ? 
            GetCurrentThemeColor("PrimaryTextBrush") : 
            GetCurrentThemeColor("TertiaryTextBrush");
        
        /// <summary>
        /// Gets the current theme color from Avalonia application resources
        /// </summary>
        /// <param name="resourceKey">Resource key to lookup</param>
        /// <returns>Hex color string</returns>
        private static string GetCurrentThemeColor(string resourceKey)
        {
            // Any exception from the resource lookup is swallowed, so a theme problem can never
            // break binding. The caller always gets a colour string.
            try
            {
                // Only a SolidColorBrush resource is converted. Any other brush type, a missing
                // key, or no running Application falls through to the fixed hex values below.
                if (Avalonia.Application.Current?.TryGetResource(resourceKey, out var resource) == true &&
                    resource is SolidColorBrush brush)
                {
                    // Convert brush to hex string
                    return $"#{brush.Color.R:X2}{brush.Color.G:X2}{brush.Color.B:X2}";
                }
            }
            catch
            {
                // Fallback if resource lookup fails
            }
            
            // Fallback color based on resource key
            return resourceKey switch
            {
                "PrimaryTextBrush" => "#2D3748",
                "TertiaryTextBrush" => "#A0AEC0",
                _ => "#2D3748"
            };
        }
        
        /// <summary>
        /// FontAwesome icon for account management type
        /// </summary>
        public string ManagementTypeIcon
        {
            // The key icon is used only for Managed. Every other AccountManagement value gets the
            // eye icon.
            get
            {
                return ManagementType == AccountManagement.Managed ? "\xF084" : "\xF06E"; // FontAwesome key or eye
            }
        }
        
        /// <summary>
        /// Display name for account management type
        /// </summary>
        public string ManagementTypeDisplay
        {
            // Any value that is not Managed displays as "Watch-only", including values added to
            // the enum later.
            get
            {
                return ManagementType == AccountManagement.Managed ? "Managed" : "Watch-only";
            }
        }
    }
    
    /// <summary>
    /// Basic account view model implementation for UI binding
    /// </summary>
    public class SimpleAccountViewModel : AccountViewModel
    {
        /// <summary>
        /// All state is set once in the constructor and never changes. Nothing raises change
        /// notifications, so the UI must build a new instance to show new values.
        /// </summary>
        private readonly string _publicKey;
        private readonly string _name;
        private readonly decimal _balance;
        private readonly decimal _usdcBalance;
        private readonly decimal _eurcBalance;
        private readonly bool _isActive;
        private readonly string _icon;
        private readonly string _backgroundColor;
        private readonly AccountManagement _managementType;
        private readonly bool _hasUsdcTrustline;
        private readonly bool _hasEurcTrustline;
        
        /// <summary>
        /// Initializes a new instance of the <see cref="SimpleAccountViewModel"/> class
        /// </summary>
        /// <param name="publicKey">Account public key</param>
        /// <param name="name">Account name</param>
        /// <param name="balance">XLM balance</param>
        /// <param name="isActive">Whether the account is active</param>
        /// <param name="icon">Icon identifier</param>
        /// <param name="iconBackground">Icon background color</param>
        /// <param name="usdcBalance">USDc token balance</param>
        /// <param name="eurcBalance">EURc token balance</param>
        /// <param name="accountType">Account management type</param>
        /// <param name="hasUsdcTrustline">Whether account has USDC trustline</param>
        /// <param name="hasEurcTrustline">Whether account has EURC trustline</param>
        public SimpleAccountViewModel(
            string publicKey,
            string name,
            decimal balance,
            bool isActive,
            string icon,
            string iconBackground,
            decimal usdcBalance = 0,
            decimal eurcBalance = 0,
            AccountManagement accountType = AccountManagement.Managed,
            bool hasUsdcTrustline = true,
            bool hasEurcTrustline = true)
        {
            // No argument is checked. Null strings are stored as given and surface later, for
            // example in TruncatedPublicKey.
            _publicKey = publicKey;
            _name = name;
            _balance = balance;
            _usdcBalance = usdcBalance;
            _eurcBalance = eurcBalance;
            _isActive = isActive;
            _icon = icon;
            _backgroundColor = iconBackground;
            _managementType = accountType;
            _hasUsdcTrustline = hasUsdcTrustline;
            _hasEurcTrustline = hasEurcTrustline;
        }
        
        /// <summary>
        /// Each override just returns the value captured at construction.
        /// </summary>
        public override string PublicKey => _publicKey;
        public override string Name => _name;
        public override decimal Balance => _balance;
        public override decimal UsdcBalance => _usdcBalance;
        public override decimal EurcBalance => _eurcBalance;
        public override bool IsActive => _isActive;
        public override string Icon => _icon;
        public override string BackgroundColor => _backgroundColor;
        public override AccountManagement ManagementType => _managementType;
        public override bool HasUsdcTrustline => _hasUsdcTrustline;
        public override bool HasEurcTrustline => _hasEurcTrustline;
    }
}
