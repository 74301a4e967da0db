using System.Collections.Generic;
using Newtonsoft.Json;

namespace CaldaDex.Models.MoonPay
{
    /// <summary>
    /// Request model for creating MoonPay On-Ramp URLs
    /// </summary>
    public class OnRampRequest
    {
        /// <summary>
        /// Target wallet address to receive the purchased cryptocurrency
        /// </summary>
        [JsonProperty("walletAddress")]
        public string WalletAddress { get; set; } = string.Empty;

        /// <summary>
        /// Cryptocurrency code (e.g., "xlm" for Stellar Lumens)
        /// </summary>
        [JsonProperty("currencyCode")]
        public string CurrencyCode { get; set; } = "xlm";

        /// <summary>
        /// Fiat currency for the purchase (e.g., "usd", "eur")
        /// </summary>
        [JsonProperty("baseCurrency")]
        public string BaseCurrency { get; set; } = "usd";

        /// <summary>
        /// Suggested purchase amount (optional)
        /// </summary>
        [JsonProperty("amount")]
        public decimal? Amount { get; set; }

        /// <summary>
        /// UI theme - "light" or "dark"
        /// </summary>
        [JsonProperty("theme")]
        public string Theme { get; set; } = "light";

        /// <summary>
        /// Whether to show all available currencies
        /// </summary>
        [JsonProperty("showAllCurrencies")]
        public bool ShowAllCurrencies { get; set; } = false;

        /// <summary>
        /// UI language (e.g., "en", "es", "fr")
        /// </summary>
        [JsonProperty("language")]
        public string Language { get; set; } = "en";

        /// <summary>
        /// Redirect URL after successful/failed transaction
        /// </summary>
        [JsonProperty("redirectUrl")]
        public string? RedirectUrl { get; set; }

        /// <summary>
        /// External customer ID for linking transactions
        /// </summary>
        [JsonProperty("externalCustomerId")]
        public string? ExternalCustomerId { get; set; }

        /// <summary>
        /// Show only these payment methods
        /// </summary>
        [JsonProperty("paymentMethods")]
        public List<string>? PaymentMethods { get; set; }

        /// <summary>
        /// Whether to show the wallet address form
        /// </summary>
        [JsonProperty("showWalletAddressForm")]
        public bool ShowWalletAddressForm { get; set; } = false;

        /// <summary>
        /// Lock the purchase amount
        /// </summary>
        [JsonProperty("lockAmount")]
        public bool LockAmount { get; set; } = false;

        /// <summary>
        /// Custom branding color
        /// </summary>
        [JsonProperty("colorCode")]
        public string? ColorCode { get; set; }

        /// <summary>
        /// Additional metadata for tracking
        /// </summary>
        [JsonProperty("metadata")]
        public Dictionary<string, string>? Metadata { get; set; } = [];

        /// <summary>
        /// Create a request for Stellar Lumens (XLM) purchase
        /// </summary>
        public static OnRampRequest ForStellarLumens(string stellarAddress, decimal? amount = null)
        {
            // The amount is locked only when a caller passes one, so a null amount leaves the
            // amount open and unlocked. The address form stays hidden because the wallet is fixed
            // to the given Stellar address. Metadata here replaces the default empty dictionary
            // with the funding tags, and payment methods are limited to card and bank transfer.
            return new OnRampRequest
            {
                WalletAddress = stellarAddress,
                CurrencyCode = "xlm",
                Amount = amount,
                BaseCurrency = "usd",
                Theme = "light",
                ShowAllCurrencies = false,
                ShowWalletAddressForm = false,
                LockAmount = amount.HasValue,
                PaymentMethods = ["credit_debit_card", "bank_transfer"],
                Metadata = new Dictionary<string, string>
                {
                    ["purpose"] = "brilevo_funding",
                    ["created_by"] = "brilevo_desktop_app"
                }
            };
        }

        /// <summary>
        /// Create a request for USDC on Stellar purchase
        /// </summary>
        public static OnRampRequest ForStellarUSDC(string stellarAddress, decimal? amount = null)
        {
            // This matches ForStellarLumens except for the coin code "usdc" and an extra
            // "currency" metadata entry. Callers that read metadata can use that entry to tell the
            // two funding requests apart, since both send the same "purpose" value.
            return new OnRampRequest
            {
                WalletAddress = stellarAddress,
                CurrencyCode = "usdc",
                Amount = amount,
                BaseCurrency = "usd",
                Theme = "light",
                ShowAllCurrencies = false,
                ShowWalletAddressForm = false,
                LockAmount = amount.HasValue,
                PaymentMethods = ["credit_debit_card", "bank_transfer"],
                Metadata = new Dictionary<string, string>
                {
                    ["purpose"] = "brilevo_funding",
                    ["currency"] = "usdc_stellar",
                    ["created_by"] = "brilevo_desktop_app"
                }
            };
        }

        /// <summary>
        /// Create a request for custom cryptocurrency and wallet
        /// </summary>
        public static OnRampRequest Custom(string walletAddress, string currencyCode, string baseCurrency = "usd", decimal? amount = null)
        {
            // Unlike the Stellar factories, this shows all currencies and the wallet address form,
            // and it never locks the amount, even when one is given. PaymentMethods is left null,
            // so no method list is set. The address and coin code are passed through without
            // checks, and metadata carries only the "created_by" tag.
            return new OnRampRequest
            {
                WalletAddress = walletAddress,
                CurrencyCode = currencyCode,
                BaseCurrency = baseCurrency,
                Amount = amount,
                Theme = "light",
                ShowAllCurrencies = true,
                ShowWalletAddressForm = true,
                LockAmount = false,
                Metadata = new Dictionary<string, string>
                {
                    ["created_by"] = "brilevo_desktop_app"
                }
            };
        }
    }
}
