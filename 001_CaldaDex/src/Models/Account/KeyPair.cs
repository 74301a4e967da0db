namespace CaldaDex.Models.Account;

/// <summary>
/// A Stellar key pair as strings: the account id (G...) and its secret seed (S...).
/// </summary>
public class KeyPair
{
    public KeyPair(string accountId, string secretSeed)
    {
        PublicKey = accountId;
        PrivateKey = secretSeed;
    }

    /// <summary>
    /// Account id (G...).
    /// </summary>
    public string PublicKey { get; }

    /// <summary>
    /// Secret seed (S...).
    /// </summary>
    public string PrivateKey { get; }
}
