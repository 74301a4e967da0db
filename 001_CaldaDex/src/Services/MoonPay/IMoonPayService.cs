/*
 * Declares the MoonPay client used for configuration, building on-ramp URLs and widget parameters,
 * looking up and listing transactions, checking webhook signatures and parsing payloads, and
 * getting currencies, rates, quotes, limits and address checks. Events report status changes,
 * completions and failures. The MoonPayEnvironment enum at the end holds the environment value
 * that SetEnvironment sets and CurrentEnvironment returns.
 */
using CaldaDex.Models.MoonPay;

namespace CaldaDex.Services.MoonPay;

public interface IMoonPayService
{
    // Configuration
    void SetApiKeys(string publishableKey, string? secretKey = null);
    /// <summary>
    /// Picks one of the two MoonPayEnvironment values declared below; CurrentEnvironment reads the
    /// choice back.
    /// </summary>
    void SetEnvironment(MoonPayEnvironment environment);
    MoonPayEnvironment CurrentEnvironment { get; }
    bool IsConfigured { get; }
    
    // On-ramp (purchase) functionality
    Task<string> GenerateOnRampUrlAsync(OnRampRequest request);
    Task<Dictionary<string, object>> GenerateWidgetParametersAsync(OnRampRequest request);
    Task<string> GenerateSignedUrlAsync(OnRampRequest request);
    
    // Transaction status and monitoring
    Task<TransactionStatus> GetTransactionStatusAsync(string transactionId);
    Task<List<TransactionStatus>> ListTransactionsAsync(int limit = 20, int offset = 0, DateTime? fromDate = null, DateTime? toDate = null);
    Task<List<TransactionStatus>> GetTransactionsByWalletAsync(string walletAddress, int limit = 20);
    
    // Webhook handling
    Task<bool> ValidateWebhookAsync(string payload, string signature);
    /// <summary>
    /// Reads a webhook payload into a TransactionStatus; checking the signature is the separate
    /// ValidateWebhookAsync call.
    /// </summary>
    Task<TransactionStatus> ParseWebhookPayloadAsync(string payload);
    
    // Currency and pricing
    Task<List<CurrencyInfo>> GetSupportedCurrenciesAsync();
    Task<List<CurrencyInfo>> GetSupportedFiatCurrenciesAsync();
    Task<ExchangeRate> GetExchangeRateAsync(string fromCurrency, string toCurrency);
    Task<PurchaseQuote> GetPurchaseQuoteAsync(string baseCurrency, string cryptoCurrency, decimal amount, string? paymentMethod = null);
    
    // Limits and validation
    Task<BuyingLimits> GetBuyingLimitsAsync(string? customerId = null);
    Task<bool> ValidateWalletAddressAsync(string walletAddress, string currencyCode);
    
    // Event handling for transaction updates
    event EventHandler<TransactionStatusChangedEventArgs>? TransactionStatusChanged;
    event EventHandler<TransactionCompletedEventArgs>? TransactionCompleted;
    event EventHandler<TransactionFailedEventArgs>? TransactionFailedEvent;
}

/// <summary>
/// Sandbox and Production are the only two environments the service can be set to.
/// </summary>
public enum MoonPayEnvironment
{
    Sandbox,
    Production
}
