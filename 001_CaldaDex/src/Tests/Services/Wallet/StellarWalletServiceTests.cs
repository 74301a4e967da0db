using System.Security.Cryptography;
using System.Text;
using CaldaDex.Models;
using CaldaDex.Models.Account;
using CaldaDex.Services.BrileVo;
using Microsoft.Extensions.Logging.Abstractions;
using Org.BouncyCastle.Math.EC.Rfc8032;

namespace CaldaDex.Tests.Services.Wallet;

public class StellarWalletServiceTests
{
    // The key pair of the Stellar developer docs' account-creation example.
    private const string Seed = "SAV76USXIJOBMEQXPANUOQM6F5LIOTLPDIDVRJBFFE2MDJXG24TAPUU7";
    private const string AccountId = "GCFXHS4GXL6BVUCXBWXGTITROWLVYXQKQLF4YH5O5JT3YZXCYPAFBJZB";
    private const string Destination = "GDCZ6JDZMWYORTIHEO2E4ZXKBQ2TLXNRQJPJH5RCFN7Q7I24G4RGLXP6";

    private static async Task<WalletTestHost> HostWithImportedAccountAsync()
    {
        var host = new WalletTestHost();
        host.LedgerAccounts[AccountId] = (1_000_000_000, 4_000_000_000L);
        host.LedgerAccounts[Destination] = (500_000_000, 7L);
        await host.Service.ImportAccountAsync("Imported", Seed);
        return host;
    }

    /// <summary>
    /// An imported seed is stored under its own account id, and a payment it signs carries an
    /// Ed25519 signature over the testnet transaction hash that verifies with that account's key.
    /// </summary>
    [Fact]
    public async Task Imported_Seed_Gives_Its_Account_Id_And_Signs_Verifiably()
    {
        var host = new WalletTestHost();
        host.LedgerAccounts[AccountId] = (1_000_000_000, 4_000_000_000L);
        host.LedgerAccounts[Destination] = (500_000_000, 7L);

        var account = await host.Service.ImportAccountAsync("Imported", Seed);
        Assert.Equal(AccountId, account.PublicKey);
        Assert.Equal(Seed, (await host.Service.GetKeyPairAsync(AccountId))!.SecretSeed);

        var result = await host.Service.TransferAsync(AccountId, Destination, 2.5m, Currency.XLM);
        Assert.Equal(TransactionStatus.Success, result.Status);

        // ENVELOPE_TYPE_TX | Transaction | one DecoratedSignature (count, hint[4], length, 64 bytes).
        var envelope = Convert.FromBase64String(Assert.Single(host.SentEnvelopes));
        var transaction = envelope[4..^76];
        var signature = envelope[^64..];
        var payload = SHA256.HashData(Encoding.UTF8.GetBytes("Test SDF Network ; September 2015"))
            .Concat(new byte[] { 0, 0, 0, 2 }).Concat(transaction).ToArray();
        var publicKey = Stellar.MuxedAccount.FromAccountId(AccountId).ed25519;
        Assert.True(Ed25519.Verify(signature, 0, publicKey, 0, SHA256.HashData(payload), 0, 32));
        Assert.Equal(publicKey[^4..], envelope[^72..^68]); // signature hint
    }

    /// <summary>
    /// The envelope a transfer submits decodes back to the operation the wallet built: a native
    /// payment of the amount in stroops to the destination, with the memo and the next sequence.
    /// </summary>
    [Fact]
    public async Task Transfer_Envelope_Decodes_To_The_Same_Operation()
    {
        var host = await HostWithImportedAccountAsync();

        await host.Service.TransferAsync(AccountId, Destination, 2.5m, Currency.XLM, "rent");

        var envelope = new Stellar.RPC.Transactions { EnvelopeXdr = Assert.Single(host.SentEnvelopes) }.TransactionEnvelope;
        var tx = Assert.IsType<Stellar.TransactionEnvelope.EnvelopeTypeTx>(envelope).v1.tx;
        Assert.Equal(AccountId, ((Stellar.MuxedAccount.KeyTypeEd25519)tx.sourceAccount).AccountId);
        Assert.Equal(4_000_000_001L, (long)tx.seqNum);
        Assert.Equal("rent", Assert.IsType<Stellar.Memo.MemoText>(tx.memo).text);
        var payment = Assert.IsType<Stellar.Operation.bodyUnion.Payment>(Assert.Single(tx.operations).body).paymentOp;
        Assert.Equal(Destination, ((Stellar.MuxedAccount.KeyTypeEd25519)payment.destination).AccountId);
        Assert.IsType<Stellar.Asset.AssetTypeNative>(payment.asset);
        Assert.Equal(25_000_000L, (long)payment.amount);
    }

    /// <summary>
    /// Paying more XLM than the balance (less fee and reserve margin) is refused.
    /// </summary>
    [Fact]
    public async Task ValidatePayment_Rejects_Insufficient_Balance()
    {
        var host = await HostWithImportedAccountAsync();

        var result = await host.Service.ValidatePaymentAsync(AccountId, Destination, 100m, Currency.XLM);

        Assert.False(result.IsValid);
        Assert.Contains(result.Errors, e => e.StartsWith("Insufficient balance"));
    }

    /// <summary>
    /// Paying the source account itself is refused as an invalid destination.
    /// </summary>
    [Fact]
    public async Task ValidatePayment_Rejects_Source_As_Destination()
    {
        var host = await HostWithImportedAccountAsync();

        var result = await host.Service.ValidatePaymentAsync(AccountId, AccountId, 1m, Currency.XLM);

        Assert.Contains("Invalid source or destination account", result.Errors);
    }

    /// <summary>
    /// A USDC payment to an account without a USDC trustline is refused.
    /// </summary>
    [Fact]
    public async Task ValidatePayment_Rejects_Token_Destination_Without_Trustline()
    {
        var host = await HostWithImportedAccountAsync();
        host.TokenBalances[AccountId] = 500_000_000;

        var result = await host.Service.ValidatePaymentAsync(AccountId, Destination, 10m, Currency.USDC);

        Assert.Contains("Destination account does not have a trustline for USDC", result.Errors);
    }

    /// <summary>
    /// A USDC payment to someone else's funded account with a trustline is valid, though that
    /// account is not one of the wallet's own.
    /// </summary>
    [Fact]
    public async Task ValidatePayment_Accepts_Token_Payment_To_Account_Outside_The_Wallet()
    {
        var host = await HostWithImportedAccountAsync();
        host.TokenBalances[AccountId] = 500_000_000;
        host.TokenBalances[Destination] = 0;

        var result = await host.Service.ValidatePaymentAsync(AccountId, Destination, 10m, Currency.USDC);

        Assert.True(result.IsValid, string.Join("; ", result.Errors));
        Assert.True(result.DestinationAccountExists);
    }

    /// <summary>
    /// A getTransactions page that fills up partway through a ledger leaves the next poll at that
    /// ledger, so its remaining transactions are read; a page filled by the start ledger alone
    /// still moves past it.
    /// </summary>
    [Fact]
    public async Task Poll_After_A_Full_Page_Restarts_At_Its_Last_Ledger()
    {
        var host = new WalletTestHost { LatestLedger = 20 };
        host.TransactionLedgers.AddRange(Enumerable.Repeat(10L, 150).Concat(Enumerable.Repeat(11L, 100)));

        var (_, next, scanned) = await host.Service.GetTransactionsSinceLedgerAsync(10, [AccountId]);
        Assert.Equal(200, scanned);
        Assert.Equal(11, next);

        host.TransactionLedgers.InsertRange(0, Enumerable.Repeat(9L, 200));
        Assert.Equal(10, (await host.Service.GetTransactionsSinceLedgerAsync(9, [AccountId])).NewFromLedger);
    }

    /// <summary>
    /// A submitted payment the network has not confirmed when the wait runs out is reported
    /// pending with its hash, not failed.
    /// </summary>
    [Fact]
    public async Task Transfer_Not_Confirmed_In_Time_Is_Pending_With_Its_Hash()
    {
        var host = await HostWithImportedAccountAsync();
        host.GetTransactionStatus = "NOT_FOUND";

        var result = await host.Service.TransferAsync(AccountId, Destination, 2.5m, Currency.XLM);

        Assert.Equal(TransactionStatus.Pending, result.Status);
        Assert.Equal(new string('0', 64), result.TransactionId);
    }

    /// <summary>
    /// A submitted swap the network has not confirmed when the wait runs out is reported pending
    /// with its hash, not failed.
    /// </summary>
    [Fact]
    public async Task Swap_Not_Confirmed_In_Time_Is_Pending_With_Its_Hash()
    {
        var host = await HostWithImportedAccountAsync();
        host.GetTransactionStatus = "NOT_FOUND";
        var swap = new StellarSwapService(host.Storage, host.Service, host.HttpClientFactory, null!, host.Settings, NullLogger<StellarSwapService>.Instance);

        var result = await swap.ExecuteSwapAsync(AccountId, Currency.XLM, Currency.USDC, 10m, 1m);

        Assert.Equal(TransactionStatus.Pending, result.Status);
        Assert.Equal(new string('0', 64), result.TransactionId);
    }
}
