using CaldaDex.Models;
using CaldaDex.Models.Account;

namespace CaldaDex.Services.BrileVo;

/// <summary>
/// Service for handling currency swaps on the Stellar network using Stellar's path payment operations.
/// </summary>
public interface ISwapService
{
    /// <summary>
    /// Gets a swap quote showing current conversion rates and estimated outputs.
    /// </summary>
    /// <param name="accountPublicKey">Public key of the account requesting the swap quote</param>
    /// <param name="sourceCurrency">Currency to swap from</param>
    /// <param name="destinationCurrency">Currency to swap to</param>
    /// <param name="sourceAmount">Amount of source currency to swap</param>
    /// <param name="slippageTolerance">Acceptable slippage percentage (default 1%)</param>
    /// <returns>Swap quote with rates and estimated outputs</returns>
    Task<SwapQuote> GetSwapQuoteAsync(
        string accountPublicKey,
        Currency sourceCurrency,
        Currency destinationCurrency,
        decimal sourceAmount,
        decimal slippageTolerance = 1.0m);

    /// <summary>
    /// Executes a currency swap using Stellar's path payment operations.
    /// </summary>
    /// <param name="accountPublicKey">Public key of the account executing the swap</param>
    /// <param name="sourceCurrency">Currency to swap from</param>
    /// <param name="destinationCurrency">Currency to swap to</param>
    /// <param name="sourceAmount">Amount of source currency to swap</param>
    /// <param name="minDestinationAmount">Minimum acceptable destination amount (slippage protection)</param>
    /// <returns>Result of the swap operation</returns>
    Task<SwapResult> ExecuteSwapAsync(
        string accountPublicKey,
        Currency sourceCurrency,
        Currency destinationCurrency,
        decimal sourceAmount,
        decimal minDestinationAmount);

    /// <summary>
    /// Gets available currencies that can be swapped for a given account.
    /// </summary>
    /// <param name="accountPublicKey">Public key of the account</param>
    /// <returns>List of available currencies for swapping</returns>
    Task<List<Currency>> GetAvailableCurrenciesAsync(string accountPublicKey);

    /// <summary>
    /// Checks if an account can perform a swap between the specified currencies.
    /// </summary>
    /// <param name="accountPublicKey">Public key of the account</param>
    /// <param name="sourceCurrency">Source currency</param>
    /// <param name="destinationCurrency">Destination currency</param>
    /// <returns>True if the swap is supported for this account</returns>
    Task<bool> CanSwapAsync(string accountPublicKey, Currency sourceCurrency, Currency destinationCurrency);
}
