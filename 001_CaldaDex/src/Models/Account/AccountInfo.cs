namespace CaldaDex.Models.Account;

/// <summary>
/// A wallet account as kept in secure storage: identity, network, management type and the last
/// balances read from the ledger.
/// </summary>
public class AccountInfo
{
    /// <summary>
    /// Stellar account id (G...).
    /// </summary>
    public string PublicKey { get; set; } = string.Empty;

    /// <summary>
    /// User-chosen account name.
    /// </summary>
    public string Alias { get; set; } = string.Empty;

    /// <summary>
    /// The alias, or the shortened public key when no alias is set.
    /// </summary>
    public string DisplayName => !string.IsNullOrWhiteSpace(Alias)
        ? Alias
        : PublicKey.Length > 8 ? PublicKey.Substring(0, 8) + "..." : PublicKey;

    /// <summary>
    /// True when the secret seed is stored with the account (managed account).
    /// </summary>
    public bool HasSecretKey { get; set; }

    public bool IsDefault { get; set; }

    /// <summary>
    /// When the account entry was written to (or restored into) secure storage.
    /// </summary>
    public DateTime StoredAt { get; set; }

    /// <summary>
    /// When the account was first created in the wallet.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public DateTime? LastAccessedAt { get; set; }

    /// <summary>
    /// When balances were last refreshed from the ledger.
    /// </summary>
    public DateTime? LastUpdated { get; set; }

    public NetworkType NetworkType { get; set; } = NetworkType.Testnet;

    /// <summary>
    /// True when the account exists (is funded) on the ledger.
    /// </summary>
    public bool IsActive { get; set; }

    /// <summary>
    /// Managed when the secret key is stored, watch-only otherwise.
    /// </summary>
    public AccountManagement ManagementType => HasSecretKey ? AccountManagement.Managed : AccountManagement.WatchOnly;

    /// <summary>
    /// XLM balance.
    /// </summary>
    public decimal Balance => GetBalance(Currency.XLM);

    /// <summary>
    /// Last known balance per currency.
    /// </summary>
    public Dictionary<Currency, decimal> CurrencyBalances { get; set; } = new();

    /// <summary>
    /// Currencies the account holds: XLM (native) plus every token it has a trustline for.
    /// </summary>
    public List<Currency> ActivatedCurrencies { get; set; } = new() { Currency.XLM };

    /// <summary>
    /// Free-form values such as the account's "Icon" glyph.
    /// </summary>
    public Dictionary<string, string> Metadata { get; set; } = new();

    /// <summary>
    /// Last known balance for a currency; 0 when none is recorded.
    /// </summary>
    public decimal GetBalance(Currency currency)
    {
        return CurrencyBalances.TryGetValue(currency, out var balance) ? balance : 0m;
    }

    /// <summary>
    /// True when the currency is activated on the account (a trustline exists for tokens).
    /// </summary>
    public bool HasTrustline(Currency currency)
    {
        return ActivatedCurrencies.Contains(currency);
    }

    public void UpdateBalance(Currency currency, decimal balance)
    {
        CurrencyBalances[currency] = balance;
    }

    /// <summary>
    /// Records a trustline for the currency together with its balance.
    /// </summary>
    public void ActivateCurrency(Currency currency, decimal balance)
    {
        if (!ActivatedCurrencies.Contains(currency))
        {
            ActivatedCurrencies.Add(currency);
        }
        CurrencyBalances[currency] = balance;
    }

    /// <summary>
    /// Forgets the currency's trustline and balance.
    /// </summary>
    public void DeactivateCurrency(Currency currency)
    {
        ActivatedCurrencies.Remove(currency);
        CurrencyBalances.Remove(currency);
    }
}
