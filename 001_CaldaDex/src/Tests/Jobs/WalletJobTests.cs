using System.Reflection;
using Avalonia.Headless.XUnit;
using CaldaDex.Models;
using CaldaDex.Models.Account;
using CaldaDex.Models.App;
using CaldaDex.Services.BrileVo;
using CaldaDex.Services.Hosts;
using CaldaDex.Services.Storage;
using CaldaDex.Tests.StandIn;
using CaldaDex.ViewModels;
using CaldaDex.ViewModels.Dialogs;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using CaldaDex.Tests.Services.Wallet;
using CaldaDex.Tests.Services.Library;

namespace CaldaDex.Tests.Jobs;

/// <summary>
/// The wallet's jobs through StellarWalletService, StellarSwapService and the wallet view models,
/// joined as App.ConfigureServices joins them, against the StandIn's Stellar RPC and Friendbot
/// (Testnet). Accounts are kept in an in-memory ISecureStorage; the transaction cache goes to a
/// temp folder.
/// </summary>
[Collection("StandIn")]
public sealed class WalletJobTests
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly InMemoryAppSettingsService _settings;

    public WalletJobTests(StandInFixture standIn)
    {
        // StellarWalletService reads CALDADEX_FRIENDBOT_URL once per process (a static field), and
        // AppSettings reads CALDADEX_STELLAR_RPC_URL when it is built: both are set first.
        Environment.SetEnvironmentVariable("CALDADEX_STELLAR_RPC_URL", standIn.Url + "/stellar/rpc");
        Environment.SetEnvironmentVariable("CALDADEX_FRIENDBOT_URL", standIn.Url + "/friendbot/");
        _settings = new InMemoryAppSettingsService { Settings = { CurrentNetworkType = NetworkType.Testnet } };
        _httpClientFactory = new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
    }

    private StellarWalletService NewWallet(ISecureStorage storage) =>
        new(storage, _httpClientFactory, null!, _settings, NullLogger<StellarWalletService>.Instance);

    private static ISecureStorage NewStorage() => DispatchProxy.Create<ISecureStorage, WalletTestHost.InMemorySecureStorage>();

    private static async Task<AccountInfo> FundedAccountAsync(StellarWalletService wallet, string name)
    {
        var account = await wallet.CreateAccountAsync(name);
        Assert.Equal(TransactionStatus.Success, (await wallet.FundTestnetAccountAsync(account.PublicKey)).Status);
        await Until(async () => await wallet.HasTrustlineAsync(account.PublicKey, Currency.USDC));
        return account;
    }

    private static async Task Until(Func<Task<bool>> condition)
    {
        for (var i = 0; i < 80; i++)
        {
            if (await condition()) return;
            await Task.Delay(100);
        }
        Assert.Fail("condition not met within 8 s");
    }

    /// <summary>
    /// A created account is stored for the network with its secret, and is not on the ledger until
    /// it is funded.
    /// </summary>
    [Fact]
    public async Task Create_Account_Stores_A_Key_Pair_Not_Yet_On_The_Ledger()
    {
        var wallet = NewWallet(NewStorage());

        var account = await wallet.CreateAccountAsync("Main");

        var stored = Assert.Single(await wallet.LoadAccountsByNetworkAsync(NetworkType.Testnet));
        Assert.Equal(account.PublicKey, stored.PublicKey);
        Assert.True(stored.HasSecretKey);
        Assert.Equal(account.PublicKey, (await wallet.GetKeyPairAsync(account.PublicKey)).AccountId);
        Assert.Equal(0m, await wallet.GetBalanceAsync(account.PublicKey, Currency.XLM));
    }

    /// <summary>
    /// The testnet funding dialog funds a new account through Friendbot and then adds the USDC and
    /// EURC trustlines.
    /// </summary>
    [Fact]
    public async Task Fund_On_Testnet_Gives_Xlm_And_Stablecoin_Trustlines()
    {
        var wallet = NewWallet(NewStorage());
        var account = await wallet.CreateAccountAsync("Main");

        var dialog = new TestnetFundingDialogViewModel("Main", account.PublicKey, wallet);
        await Until(() => Task.FromResult(!dialog.IsLoading));

        Assert.True(dialog.IsSuccess, dialog.ErrorMessage);
        await Until(async () => await wallet.HasTrustlineAsync(account.PublicKey, Currency.USDC)
                                && await wallet.HasTrustlineAsync(account.PublicKey, Currency.EURC));
        var xlm = await wallet.GetBalanceAsync(account.PublicKey, Currency.XLM);
        Assert.InRange(xlm, 9_999m, 10_000m);
    }

    /// <summary>
    /// The payment dialog refuses more than the balance, and sends an XLM payment that reaches the
    /// other account.
    /// </summary>
    [Fact]
    public async Task Send_Payment_Moves_Xlm_And_Refuses_More_Than_The_Balance()
    {
        var wallet = NewWallet(NewStorage());
        var from = await FundedAccountAsync(wallet, "From");
        var to = await FundedAccountAsync(wallet, "To");
        var fromBalance = await wallet.GetBalanceAsync(from.PublicKey, Currency.XLM);
        var toBalance = await wallet.GetBalanceAsync(to.PublicKey, Currency.XLM);

        var dialog = new PaymentDialogViewModel("From", from.PublicKey, fromBalance, NetworkType.Testnet, wallet)
        {
            UseCustomAddress = true,
            CustomAddress = to.PublicKey,
            PaymentAmount = fromBalance + 1,
        };
        await dialog.SendPaymentCommand.ExecuteAsync(null);
        Assert.Equal("Insufficient balance for payment", dialog.ErrorMessage);

        dialog.PaymentAmount = 25m;
        await dialog.SendPaymentCommand.ExecuteAsync(null);
        Assert.Null(dialog.ErrorMessage);
        await Until(async () => await wallet.GetBalanceAsync(to.PublicKey, Currency.XLM) == toBalance + 25m);
        Assert.InRange(await wallet.GetBalanceAsync(from.PublicKey, Currency.XLM), fromBalance - 25.01m, fromBalance - 25m);
    }

    /// <summary>
    /// Once the payment dialog's accounts have loaded, a source name that matches none of them
    /// leaves no sender: the payment is not sent from the account resolved before.
    /// </summary>
    [Fact]
    public async Task Send_Payment_From_An_Unknown_Account_Name_Sends_Nothing()
    {
        var wallet = NewWallet(NewStorage());
        var from = await FundedAccountAsync(wallet, "From");
        var to = await FundedAccountAsync(wallet, "To");
        var fromBalance = await wallet.GetBalanceAsync(from.PublicKey, Currency.XLM);

        var dialog = new PaymentDialogViewModel("From", from.PublicKey, fromBalance, NetworkType.Testnet, wallet)
        {
            UseCustomAddress = true,
            CustomAddress = to.PublicKey,
            PaymentAmount = 25m,
        };
        await dialog.AccountsLoadedTask;
        dialog.FromAccountName = "Nobody";
        await dialog.SendPaymentCommand.ExecuteAsync(null);

        await Task.Delay(2000);
        Assert.Equal(fromBalance, await wallet.GetBalanceAsync(from.PublicKey, Currency.XLM));
    }

    /// <summary>
    /// The convert dialog quotes XLM to USDC from the pool and its swap (PathPaymentStrictSend)
    /// delivers at least the quote less the slippage.
    /// </summary>
    [AvaloniaFact]
    public async Task Convert_Xlm_To_Usdc_Delivers_The_Quote()
    {
        var storage = NewStorage();
        var wallet = NewWallet(storage);
        var swap = new StellarSwapService(storage, wallet, _httpClientFactory, null!, _settings, NullLogger<StellarSwapService>.Instance);
        var account = await FundedAccountAsync(wallet, "Main");
        var xlm = await wallet.GetBalanceAsync(account.PublicKey, Currency.XLM);

        var dialog = new ConvertDialogViewModel("Main", account.PublicKey, swap, wallet);
        await Until(() => Task.FromResult(dialog.SourceBalance > 0 && dialog.AvailableDestinationCurrencies.Contains(Currency.USDC)));
        Assert.Equal(Currency.XLM, dialog.SelectedSourceCurrency);
        Assert.Equal(Currency.USDC, dialog.SelectedDestinationCurrency);
        dialog.SourceAmount = 100m;
        await Until(() => Task.FromResult(dialog.HasValidQuote && !dialog.IsLoading));
        var quoted = dialog.EstimatedDestinationAmount;
        Assert.True(quoted > 0, dialog.ErrorMessage);

        await dialog.ExecuteSwapCommand.ExecuteAsync(null);

        await Until(async () => await wallet.GetBalanceAsync(account.PublicKey, Currency.USDC) > 0);
        Assert.InRange(await wallet.GetBalanceAsync(account.PublicKey, Currency.USDC), quoted * 0.99m, quoted * 1.01m);
        Assert.InRange(await wallet.GetBalanceAsync(account.PublicKey, Currency.XLM), xlm - 100.01m, xlm - 100m);
    }

    /// <summary>
    /// The wallet page catches up the history of its accounts from the ledger, and the payment it
    /// finds is in the transaction cache a restarted app reads.
    /// </summary>
    [AvaloniaFact]
    public async Task History_Catch_Up_Lists_A_Payment_And_Keeps_It_After_Restart()
    {
        var home = Path.Combine(Path.GetTempPath(), "walletjob-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        var oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        try
        {
            var storage = NewStorage();
            var wallet = NewWallet(storage);
            var from = await FundedAccountAsync(wallet, "From");
            var to = await FundedAccountAsync(wallet, "To");
            var payment = await wallet.TransferAsync(from.PublicKey, to.PublicKey, 7m, Currency.XLM);
            Assert.Equal(TransactionStatus.Success, payment.Status);

            var settingsViewModel = new SettingsViewModel(_settings, storage, null!, Array.Empty<IHostingProvider>());
            var page = new WalletViewModel(wallet, new TransactionCacheService(NullLogger<TransactionCacheService>.Instance), settingsViewModel, storage);
            // The page shows the hash's first 16 characters.
            await Until(() => Task.FromResult(page.RecentTransactions.Any(t => t.TransactionHash == payment.TransactionId[..16] + "..." && t.Amount == 7m)));

            await Until(async () => (await new TransactionCacheService(NullLogger<TransactionCacheService>.Instance).LoadCacheAsync(NetworkType.Testnet))
                ?.Transactions.Any(t => t.TransactionId == payment.TransactionId) == true);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfig);
            try { Directory.Delete(home, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// A funded account imported by its secret seed into another wallet shows its balance and can
    /// pay; a watch-only account shows its balance but cannot pay.
    /// </summary>
    [Fact]
    public async Task Import_By_Seed_Can_Pay_And_Watch_Only_Cannot()
    {
        var first = NewWallet(NewStorage());
        var funded = await FundedAccountAsync(first, "Funded");
        var other = await FundedAccountAsync(first, "Other");
        var seed = (await first.GetKeyPairAsync(funded.PublicKey)).SecretSeed;

        var wallet = NewWallet(NewStorage());
        var imported = await wallet.ImportAccountAsync("Imported", seed);
        var watched = await wallet.AddWatchOnlyAccountAsync("Watched", other.PublicKey);

        Assert.Equal(funded.PublicKey, imported.PublicKey);
        Assert.False(watched.HasSecretKey);
        Assert.InRange(await wallet.GetBalanceAsync(other.PublicKey, Currency.XLM), 9_999m, 10_000m);
        Assert.Equal(TransactionStatus.Success, (await wallet.TransferAsync(imported.PublicKey, other.PublicKey, 1m, Currency.XLM)).Status);
        Assert.NotEqual(TransactionStatus.Success, (await wallet.TransferAsync(watched.PublicKey, imported.PublicKey, 1m, Currency.XLM)).Status);
    }
}
