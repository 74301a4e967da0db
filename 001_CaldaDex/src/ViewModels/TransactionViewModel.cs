using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using CaldaDex.Models.Account;

namespace CaldaDex.ViewModels
{
    /// <summary>
    /// View model for transaction display data
    /// </summary>
    public class TransactionViewModel
    {
        /// <summary>
        /// Transaction hash identifier
        /// </summary>
        public string TransactionHash { get; }
        
        /// <summary>
        /// Short transaction description (e.g., "Payment Sent", "Payment Received")
        /// </summary>
        public string Description { get; }
        
        /// <summary>
        /// Additional transaction details
        /// </summary>
        public string Details { get; }
        
        /// <summary>
        /// Formatted amount display (e.g., "+25.00 XLM")
        /// </summary>
        public string AmountDisplay { get; }
        
        /// <summary>
        /// Raw amount value
        /// </summary>
        public decimal Amount { get; }
        
        /// <summary>
        /// Transaction timestamp
        /// </summary>
        public DateTime Timestamp { get; }
        
        /// <summary>
        /// Formatted time display (e.g., "2 hours ago")
        /// </summary>
        public string TimeDisplay { get; }
        
        /// <summary>
        /// Status display text
        /// </summary>
        public string StatusDisplay { get; }
        
        /// <summary>
        /// FontAwesome icon for the transaction type
        /// </summary>
        public string Icon { get; }
        
        /// <summary>
        /// Icon background color
        /// </summary>
        public string BackgroundColor { get; }
        
        /// <summary>
        /// Amount text color (green for incoming, red for outgoing)
        /// </summary>
        public string AmountColor { get; }
        
        /// <summary>
        /// Currency symbol
        /// </summary>
        public string Currency { get; }
        
        /// <summary>
        /// Whether this is a transfer between user's own accounts
        /// </summary>
        public bool IsTransfer { get; }
        
        /// <summary>
        /// Transaction ledger number
        /// </summary>
        public long Ledger { get; }
        
        /// <summary>
        /// Whether this is a testnet transaction
        /// </summary>
        public bool IsTestnet { get; }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="TransactionViewModel"/> class
        /// </summary>
        public TransactionViewModel(
            string transactionHash,
            string description,
            string details,
            decimal amount,
            DateTime timestamp,
            bool isIncoming,
            string currency = "XLM",
            TransactionStatus status = TransactionStatus.Success,
            bool isTransfer = false,
            long ledger = 0,
            bool isTestnet = true)
        {
            // TransactionHash stores whatever the caller passes. FromTransactionResult passes an
            // ID already shortened to 16 characters plus "...".
            TransactionHash = transactionHash;
            Description = description;
            Details = details;
            Amount = amount;
            Timestamp = timestamp;
            Currency = currency;
            IsTransfer = isTransfer;
            Ledger = ledger;
            IsTestnet = isTestnet;
            
            // Set amount display - don't show +/- for transfers
            if (isTransfer)
            {
                // Transfers always get neutral colours and an unsigned amount, so isIncoming has
                // no effect on their display.
                AmountDisplay = $"{amount:F2} {currency}";
                // Colours are resolved once at construction. A theme change after that does not
                // update an existing instance.
                AmountColor = GetCurrentThemeColor("PrimaryTextBrush"); // Normal text color for transfers
                Icon = "\xF362"; // Exchange alt for transfers
                BackgroundColor = GetCurrentThemeColor("SecondaryBackgroundBrush"); // Blue for transfers
            }
            else
            {
                // The sign comes only from isIncoming, not from the sign of amount. A negative
                // amount passed as outgoing would show as "--5.00".
                AmountDisplay = $"{(isIncoming ? "+" : "-")}{amount:F2} {currency}";
                AmountColor = isIncoming ? 
                    GetCurrentThemeColor("SuccessBrush") : 
                    GetCurrentThemeColor("ErrorBrush");
                // This glyph only renders if the view uses a FontAwesome font.
                Icon = isIncoming ? 
                    "\xF019" : // Download
                    "\xF093";  // Upload
                BackgroundColor = isIncoming ? 
                    GetCurrentThemeColor("SuccessBackgroundBrush") : 
                    GetCurrentThemeColor("ErrorBackgroundBrush");
            }
            
            // Set status display
            StatusDisplay = status switch
            {
                TransactionStatus.Success => "Confirmed",
                TransactionStatus.Failed => "Failed",
                TransactionStatus.Pending => "Pending",
                TransactionStatus.Processing => "Processing",
                _ => "Unknown"
            };
            
            // Calculate time display
            var timeSince = DateTime.UtcNow - timestamp;
            // Elapsed time is measured against UtcNow, so timestamp must be in UTC or the age is
            // off by the local offset. A future timestamp gives negative spans and shows "Just
            // now". Counts are truncated, so 1.9 days shows "1 days ago".
            TimeDisplay = timeSince.TotalDays >= 1 
                ? $"{timeSince.Days} days ago"
                : timeSince.TotalHours >= 1 
                    ? $"{(int)timeSince.TotalHours} hours ago"
                    : timeSince.TotalMinutes >= 1 
                        ? $"{(int)timeSince.TotalMinutes} minutes ago"
                        : "Just now";
        }
        
        /// <summary>
        /// Creates a TransactionViewModel from a TransactionResult
        /// </summary>
        /// <param name="result">Transaction result from Stellar service</param>
        /// <param name="accountPublicKey">Current account's public key</param>
        /// <param name="isTestnet">Whether running on testnet</param>
        /// <returns>Formatted transaction view model</returns>
        public static TransactionViewModel FromTransactionResult(TransactionResult result, string accountPublicKey, bool isTestnet = true)
        {
            // Check if this is a transfer between user's own accounts
            bool isTransfer = result.Metadata.TryGetValue("IsInternalTransfer", out var isInternal) && 
                             isInternal is bool internalValue && internalValue;
            
            // Get account names from metadata
            string? fromAccountName = result.Metadata.TryGetValue("FromAccountName", out var fromName) ? 
                fromName?.ToString() : null;
            // Missing keys and null values both become null here, so later checks treat them the
            // same.
            string? toAccountName = result.Metadata.TryGetValue("ToAccountName", out var toName) ? 
                toName?.ToString() : null;
            
            // This string drives both isIncoming and the title. Values not listed in the switches
            // fall back to comparing the destination key.
            string direction = result.Metadata.TryGetValue("Direction", out var dir) ? 
                dir?.ToString() ?? "Unknown" : "Unknown";
                
            // Check if this is an incoming transaction
            bool isIncoming = direction switch
            {
                "Received" => true,
                "Sent" => false,
                "Account Created" => true, // The account was funded by its creator
                "Created Account" => false, // The creator sent funds
                "Contract Invocation" => false, // Contract invocations are typically outgoing
                "Trustline Change" => false, // Trustline changes are outgoing (cost fees)
                "Path Payment" => result.ToPublicKey == accountPublicKey, // Check direction for path payments
                _ => result.ToPublicKey == accountPublicKey // Fallback to original logic
            };
            
            // Get currency from metadata
            var currency = result.Metadata.TryGetValue("Currency", out var curr) ? 
                curr?.ToString() ?? "XLM" : "XLM";
            
            // Create better descriptions
            string fullTitle, subtitle;
            
            // A transfer that lacks either account name skips this branch and gets a normal titled
            // entry. IsTransfer is still passed through, so its amount stays unsigned and neutral.
            if (isTransfer && !string.IsNullOrEmpty(fromAccountName) && !string.IsNullOrEmpty(toAccountName))
            {
                // This is an internal transfer between user accounts
                fullTitle = "Transfer";
                subtitle = $"{fromAccountName} → {toAccountName}";
            }
            else
            {
                // External transaction - use descriptive titles
                fullTitle = direction switch
                {
                    "Account Created" => "Account Activated",
                    "Created Account" => "Created Account",
                    "Contract Invocation" => "Contract Invocation",
                    "Trustline Change" => $"Added {currency} Trustline",
                    "Received" => "Received Payment",
                    "Sent" => "Sent Payment",
                    "Path Payment" => isIncoming ? "Received (Path)" : "Sent (Path)",
                    _ => isIncoming ? "Received" : "Sent"
                };
                
                // Get the counterpart public key and determine account name
                var counterpartPublicKey = isIncoming ? result.FromPublicKey : result.ToPublicKey;
                // Names come from metadata, and are chosen by the same direction as the
                // counterpart key.
                var counterpartAccountName = isIncoming ? fromAccountName : toAccountName;
                
                // For contract invocations and trustline changes, prioritize memo over account lookups
                if (direction == "Trustline Change" || direction == "Contract Invocation")
                {
                    // For these kinds an empty memo gives an empty subtitle. Counterpart names and
                    // keys are never shown for them.
                    subtitle = !string.IsNullOrEmpty(result.Memo) ? result.Memo : "";
                }
                else if (!string.IsNullOrEmpty(counterpartAccountName))
                {
                    // This is a transfer to/from another user account
                    subtitle = $"{(isIncoming ? "From" : "To")} {counterpartAccountName}";
                }
                else if (!string.IsNullOrEmpty(counterpartPublicKey))
                {
                    // External transaction with public key
                    var shortKey = ShortenAddress(counterpartPublicKey);
                    // A counterpart name takes priority over its key, and a memo is only used when
                    // neither is known.
                    subtitle = $"{(isIncoming ? "From" : "To")} {shortKey}";
                }
                else if (!string.IsNullOrEmpty(result.Memo))
                {
                    // External transaction with memo only
                    subtitle = result.Memo;
                }
                else
                {
                    // No counterpart info available
                    subtitle = "";
                }
            }
            
            // Process transaction ID for better display
            string processedTransactionId = string.IsNullOrEmpty(result.TransactionId) 
                ? "Unknown" 
                : (result.TransactionId.Length > 16 
                    ? result.TransactionId.Substring(0, 16) + "..." 
                    : result.TransactionId);
            
            // Get ledger from metadata
            var ledger = result.Metadata.TryGetValue("Ledger", out var ledgerValue) && ledgerValue is long ledgerLong 
                ? ledgerLong 
                : 0;
            
            // ProcessedAt is used when present, and Timestamp otherwise, so the age reflects
            // processing time when it is known. The ledger is kept only when metadata stores it as
            // a long, and is 0 in every other case, including when it is stored as an int.
            return new TransactionViewModel(
                transactionHash: processedTransactionId,
                description: fullTitle,
                details: subtitle,
                amount: result.Amount,
                timestamp: result.ProcessedAt ?? result.Timestamp, // Use ProcessedAt if available, otherwise Timestamp
                isIncoming: isIncoming,
                currency: currency,
                status: result.Status,
                isTransfer: isTransfer,
                ledger: ledger,
                isTestnet: isTestnet
            );
        }
        
        /// <summary>
        /// Shortens a Stellar address for display
        /// </summary>
        private static string ShortenAddress(string address)
        {
            // Addresses shorter than 12 characters are returned whole. Longer ones keep six
            // characters at each end, so a 56-character key becomes 15 characters.
            if (string.IsNullOrEmpty(address) || address.Length < 12)
                return address;
                
            return $"{address[..6]}...{address[^6..]}";
        }
        
        /// <summary>
        /// Gets the current theme color from Avalonia application resources
        /// </summary>
        /// <param name="resourceKey">Resource key to lookup</param>
        /// <returns>Hex color string</returns>
        private static string GetCurrentThemeColor(string resourceKey)
        {
            // This works like the account colour lookup: failures are swallowed and keys that are
            // not listed fall back to the primary text colour.
            try
            {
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
                "SuccessBrush" => "#4CAF50",
                "ErrorBrush" => "#F44336", 
                "SuccessBackgroundBrush" => "#F0FFF4",
                "ErrorBackgroundBrush" => "#FED7D7",
                "SecondaryBackgroundBrush" => "#E8F4FD",
                "PrimaryTextBrush" => "#2D3748",
                _ => "#2D3748"
            };
        }
    }
}
