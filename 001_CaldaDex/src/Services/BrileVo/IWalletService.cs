using CaldaDex.Models.Account;
using CaldaDex.Models;
using Stellar;

namespace CaldaDex.Services.BrileVo;

/// <summary>
/// Service for managing Stellar blockchain wallets and performing token transfers.
/// </summary>
public interface IWalletService
{
    /// <summary>
    /// Creates a new Stellar account with a randomly generated keypair.
    /// </summary>
    /// <param name="accountName">User-friendly name for the account</param>
    /// <returns>Account information including public/private keys</returns>
    Task<AccountInfo> CreateAccountAsync(string accountName);
    
    /// <summary>
    /// Imports an existing Stellar account from a private key secret.
    /// </summary>
    /// <param name="accountName">User-friendly name for the account</param>
    /// <param name="privateKey">Account private key in Stellar secret format (S...)</param>
    /// <returns>Account information including public/private keys</returns>
    Task<AccountInfo> ImportAccountAsync(string accountName, string privateKey);
    
    /// <summary>
    /// Adds a watch-only account with only a public key.
    /// </summary>
    /// <param name="accountName">User-friendly name for the account</param>
    /// <param name="publicKey">Account public key in Stellar format (G...)</param>
    /// <returns>Account information with managementType = WatchOnly</returns>
    Task<AccountInfo> AddWatchOnlyAccountAsync(string accountName, string publicKey);
    
    /// <summary>
    /// Loads all saved accounts from persistent storage.
    /// </summary>
    /// <returns>List of saved accounts</returns>
    Task<List<AccountInfo>> LoadAccountsAsync();

    /// <summary>
    /// Loads accounts for a specific network from persistent storage.
    /// </summary>
    /// <param name="networkType">Network type to filter by (Testnet/Mainnet)</param>
    /// <returns>List of saved accounts for the specified network</returns>
    Task<List<AccountInfo>> LoadAccountsByNetworkAsync(NetworkType networkType);
    
    /// <summary>
    /// Gets information about a specific account by public key.
    /// </summary>
    /// <param name="publicKey">The account's public key</param>
    /// <returns>Account information or null if not found</returns>
    Task<AccountInfo?> GetAccountInfoAsync(string publicKey);
    
    /// <summary>
    /// Gets the current balance for a specific token from Stellar horizon.
    /// </summary>
    /// <param name="publicKey">The account's public key</param>
    /// <param name="currency">The currency to check balance for</param>
    /// <returns>Current balance amount</returns>
    Task<decimal> GetBalanceAsync(string publicKey, Currency currency);
    
    /// <summary>
    /// Updates all token balances for an account by querying Stellar horizon.
    /// </summary>
    /// <param name="publicKey">The account's public key</param>
    /// <returns>Updated account information with current balances</returns>
    Task<AccountInfo?> RefreshAccountBalancesAsync(string publicKey);
    
    /// <summary>
    /// Transfers tokens from one Stellar account to another.
    /// </summary>
    /// <param name="fromPublicKey">Sender's public key</param>
    /// <param name="toPublicKey">Recipient's public key</param>
    /// <param name="amount">Amount to transfer</param>
    /// <param name="currency">Token currency to transfer</param>
    /// <param name="memo">Optional transaction memo</param>
    /// <returns>Transaction result with hash and execution details</returns>
    Task<Models.Account.TransactionResult> TransferAsync(string fromPublicKey, string toPublicKey, 
        decimal amount, Currency currency, string memo = "");
        
    /// <summary>
    /// Validates if a payment can be completed with current account balance.
    /// </summary>
    /// <param name="fromPublicKey">Sender's public key</param>
    /// <param name="toPublicKey">Recipient's public key</param>
    /// <param name="amount">Amount to transfer</param>
    /// <param name="currency">Token currency to transfer</param>
    /// <returns>Validation result with success status and error message if applicable</returns>
    Task<PaymentValidationResult> ValidatePaymentAsync(string fromPublicKey, string toPublicKey,
        decimal amount, Currency currency);
    
    /// <summary>
    /// Gets transaction history for an account.
    /// </summary>
    /// <param name="publicKey">The account's public key</param>
    /// <param name="limit">Maximum number of transactions to retrieve</param>
    /// <returns>List of transaction results</returns>
    Task<List<Models.Account.TransactionResult>> GetTransactionHistoryAsync(string publicKey, int limit = 50);

    /// <summary>
    /// Get the current ledger number from Horizon
    /// </summary>
    /// <returns>Current ledger number, or null if query fails</returns>
    Task<long?> GetCurrentLedgerAsync();

    /// <summary>
    /// Get transactions since a specific ledger using the all-transactions endpoint
    /// </summary>
    /// <param name="fromLedger">Ledger number to start scanning from</param>
    /// <param name="accountPublicKeys">Account public keys to filter transactions for</param>
    /// <returns>Tuple containing (Transactions, NewFromLedger, TransactionsScanned)</returns>
    Task<(List<Models.Account.TransactionResult> Transactions, long NewFromLedger, int TransactionsScanned)> GetTransactionsSinceLedgerAsync(long fromLedger, IEnumerable<string> accountPublicKeys);

    /// <summary>
    /// Get transaction status by transaction ID
    /// </summary>
    /// <param name="transactionId">Transaction hash ID</param>
    /// <returns>Transaction result with status</returns>
    Task<Models.Account.TransactionResult> GetTransactionStatusAsync(string transactionId);
    
    /// <summary>
    /// Funds a testnet account using Stellar's Friendbot service
    /// </summary>
    /// <param name="publicKey">Account public key to fund</param>
    /// <returns>Transaction result with success status</returns>
    Task<Models.Account.TransactionResult> FundTestnetAccountAsync(string publicKey);
    
    /// <summary>
    /// Sets up initial trustlines for an account on testnet
    /// </summary>
    /// <param name="publicKey">Public key of the account</param>
    /// <returns>Task that completes when trustlines are set up</returns>
    Task SetupInitialTrustlinesAsync(string publicKey);
    
    /// <summary>
    /// Checks if an account has a trustline for a specific token contract
    /// </summary>
    /// <param name="publicKey">Public key of the account</param>
    /// <param name="contractAddress">Token contract address (Stellar Asset Contract Address or C-address)</param>
    /// <returns>True if the account has a trustline for the token</returns>
    Task<bool> HasTokenBalance(string publicKey, string contractAddress);

    /// <summary>
    /// Checks if an account has a trustline for a specific currency (XLM, USDC, or EURC)
    /// </summary>
    /// <param name="publicKey">Public key of the account</param>
    /// <param name="currency">Currency to check trustline for</param>
    /// <returns>True if the account has a trustline</returns>
    Task<bool> HasTrustlineAsync(string publicKey, Currency currency);

    /// <summary>
    /// Gets the KeyPair for a given public key from stored accounts.
    /// </summary>
    /// <param name="publicKey">Public key of the account</param>
    /// <returns>KeyPair with decrypted private key</returns>
    Task<MuxedAccount.KeyTypeEd25519> GetKeyPairAsync(string publicKey);
}
