using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using CaldaDex.Models.Access;
using CaldaDex.Models.Account;
using CaldaDex.Services;
using CaldaDex.Services.BrileVo;
using CaldaDex.Services.ControlPlane;
using CaldaDex.Services.Import;
using CaldaDex.Services.Marketplace;
using CaldaDex.Services.Status;
using CaldaDex.Services.Storage;
using CaldaDex.Tests.StandIn;
using CaldaDex.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace CaldaDex.Tests.Jobs;

/// <summary>
/// The marketplace, import, purchase and control plane jobs through the app's services in the
/// provider App.ConfigureServices builds, against the StandIn's service servers, marketplace, Stellar
/// ledger and control plane. Storage is the real encrypted-file storage in a temp folder.
/// Not covered: ServiceConfigurationViewModel's apply (it writes appsettings.json over SSH).
/// </summary>
[Collection("StandIn")]
public sealed class ServicesJobTests : IDisposable
{
    private readonly StandInFixture _standIn;
    private readonly DirectoryInfo _configHome;
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own provider, settings and
    /// storage folder.
    /// </summary>
    private readonly ServiceProvider _provider;

    public ServicesJobTests(StandInFixture standIn)
    {
        _standIn = standIn;
        Environment.SetEnvironmentVariable("CALDADEX_STELLAR_RPC_URL", standIn.Url + "/stellar/rpc");
        Environment.SetEnvironmentVariable("CALDADEX_FRIENDBOT_URL", standIn.Url + "/friendbot/");
        Environment.SetEnvironmentVariable("CALDADEX_MARKETPLACE_URL", standIn.Url + "/marketplace/catalogue.json");
        Environment.SetEnvironmentVariable("CALDADEX_CONTROL_PLANE_URL", standIn.Url + "/controlplane");

        _provider = new App().ConfigureServices();

        // The storage folder is fixed when the storage is built: under a temp XDG_CONFIG_HOME.
        _configHome = Directory.CreateTempSubdirectory("caldadex-services-");
        // The previous value is restored in the finally block, so the temp folder only applies
        // while the storage is being built and does not affect later tests in the same process.
        var previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome.FullName);
        try
        {
            // The master password is set before ISecureStorage is resolved.
            _provider.GetRequiredService<IMasterPasswordService>().SetMasterPassword("Correct-Horse-1");
            // The resolved instance is discarded; the call only forces the storage to be built
            // while XDG_CONFIG_HOME points at the temp folder.
            _provider.GetRequiredService<ISecureStorage>();
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
        }
        // The constructor cannot await, so it blocks here. Later code reads Settings! (the network
        // type and ControlPlaneUrl), which depends on this load having run.
        _provider.GetRequiredService<IAppSettingsService>().LoadAsync().GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        _provider.Dispose();
        // The recursive delete also removes the encrypted files the storage wrote inside the
        // folder.
        _configHome.Delete(true);
    }

    private T Get<T>() where T : notnull => _provider.GetRequiredService<T>();

    /// <summary>
    /// For example, "echo-lab" gives {Url}/services/echo-lab. This is the address used both for
    /// import and as the storage lookup key.
    /// </summary>
    private string ServerUrl(string tenantId) => $"{_standIn.Url}/services/{tenantId}";

    private async Task<AccountInfo> FundedAccountAsync()
    {
        var account = await Get<IWalletService>().CreateAccountAsync("Buyer");
        using var http = new HttpClient();
        (await http.GetAsync($"{_standIn.Url}/friendbot/?addr={account.PublicKey}")).EnsureSuccessStatusCode();
        return account;
    }

    /// <summary>
    /// The buy dialog's view model as ServicesViewModel opens it for the first pricing option of
    /// the imported echo service, with the wallet's account selected.
    /// </summary>
    private async Task<PurchasePricingOptionViewModel> EchoPurchaseDialogAsync()
    {
        var serverUrl = ServerUrl("echo-lab");
        var import = Get<IServiceImportService>();
        var fetched = await import.FetchServicesAsync(serverUrl);
        Assert.True(fetched.Success, fetched.ErrorMessage);
        // Single throws if the server lists no "echo" group or lists it more than once.
        var echo = import.TransformToServiceGroups(fetched.Routes!, fetched.Quote!, fetched.NormalizedServerUrl)
            .Single(g => g.ServiceId == "echo");
        var option = echo.PricingOptions[0];
        // The quotes are filtered to this option's route first and then indexed. So a QuoteIndex
        // of 1 means the second quote for that route, not the second quote overall.
        var routeQuote = echo.Quote!.Quotes.Where(q => q.SignableEntity?.RouteId == option.RouteId).ElementAt(option.QuoteIndex);

        var dialog = new PurchasePricingOptionViewModel(Get<IWalletService>(), Get<IBrileVoService>(), Get<IStatusService>(), Get<ISecureStorage>());
        // A no-op handler, so the success animation request finishes at once without any window.
        dialog.RequestSuccessAnimation += () => Task.CompletedTask;
        await dialog.InitializeAsync(echo.DisplayName, echo.ServerUrl, option, routeQuote, echo.Quote, Get<IAppSettingsService>().Settings!.CurrentNetworkType);
        return dialog;
    }

    [Fact]
    public async Task Marketplace_Catalogue_Loads_And_A_Listing_Expands_To_Its_Routes()
    {
        var marketplace = Get<IMarketplaceService>();

        await marketplace.InitializeAsync();

        Assert.True(marketplace.IsLoaded);
        // Order() makes the check independent of the order the catalogue lists servers in.
        Assert.Equal(new[] { "echo-lab", "text-works" }, marketplace.Catalogue.Select(s => s.TenantId).Order());
        var detail = await marketplace.GetServerDetailAsync("echo-lab");
        Assert.NotNull(detail);
        Assert.Equal(new[] { "echo", "wordcount" }, detail.Routes.Keys.Order());
    }

    [Fact]
    public async Task Import_By_Url_Lists_The_Servers_Services_With_Their_Pricing_Options()
    {
        var import = Get<IServiceImportService>();

        var fetched = await import.FetchServicesAsync(ServerUrl("echo-lab").Replace("http://", ""));
        Assert.True(fetched.Success, fetched.ErrorMessage);
        var groups = import.TransformToServiceGroups(fetched.Routes!, fetched.Quote!, fetched.NormalizedServerUrl);

        // Each tuple pairs a display name with its number of pricing options; for example, Echo
        // API must have 2.
        Assert.Equal(new[] { ("Echo API", 2), ("Word Count API", 1) },
            groups.Select(g => (g.DisplayName, g.PricingOptionCount)).OrderBy(g => g.DisplayName));
        Assert.All(groups, g => Assert.Equal(ServerUrl("echo-lab"), g.ServerUrl));

        // A URL with no BrileVo server behind it imports nothing.
        var none = await import.FetchServicesAsync(_standIn.Url + "/services/no-such-tenant");
        Assert.False(none.Success);
    }

    [Fact]
    public async Task Buying_With_A_Funded_Account_Stores_A_Token_The_Proxied_Route_Accepts()
    {
        var buyer = await FundedAccountAsync();
        var dialog = await EchoPurchaseDialogAsync();
        // The dialog must have preselected the account that this test just created and funded.
        Assert.Equal(buyer.PublicKey, dialog.SelectedAccount?.PublicKey);

        await dialog.PurchaseCommand.ExecuteAsync(null);

        Assert.Equal("Purchase successful!", dialog.PurchaseStatusMessage);
        // The token is stored under the server URL and route id "echo", the same pair the lookup
        // uses here.
        var access = await Get<ISecureStorage>().FindByServerAndRouteAsync(ServerUrl("echo-lab"), "echo");
        Assert.NotNull(access);

        using var http = new HttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Get, ServerUrl("echo-lab") + "/echo/hello");
        request.Headers.TryAddWithoutValidation("brilevo", access.EncodedAccessToken);
        using var response = await http.SendAsync(request);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var body = await response.Content.ReadFromJsonAsync<JsonObject>();
        Assert.Equal(buyer.PublicKey, body!["clientAccount"]!.GetValue<string>());
    }

    [Fact]
    public async Task Buying_With_An_Account_That_Cannot_Pay_Gets_No_Token()
    {
        var buyer = await Get<IWalletService>().CreateAccountAsync("Unfunded");
        var dialog = await EchoPurchaseDialogAsync();
        Assert.Equal(buyer.PublicKey, dialog.SelectedAccount?.PublicKey);

        await dialog.PurchaseCommand.ExecuteAsync(null);

        // StartsWith is used because the message goes on with detail after this prefix.
        Assert.StartsWith("Purchase failed: Payment failed", dialog.PurchaseStatusMessage);
        Assert.Null(await Get<ISecureStorage>().FindByServerAndRouteAsync(ServerUrl("echo-lab"), "echo"));
    }

    [Fact]
    public async Task Control_Plane_Lists_The_Clusters_Of_The_Bought_Management_Token()
    {
        var controlPlaneUrl = Get<IAppSettingsService>().Settings!.ControlPlaneUrl;
        var buyer = await FundedAccountAsync();
        // The seed is needed to sign the payment for the token. It is present because this wallet
        // created the account itself.
        var seed = (await Get<IWalletService>().GetKeyPairAsync(buyer.PublicKey))!.SecretSeed!;

        // The management access bought and stored as the upgrade dialog buys and stores it.
        var brileVo = Get<IBrileVoService>();
        var quote = await brileVo.RequestQuoteAsync(controlPlaneUrl);
        // First throws if the control plane offers no quote for the InferHostDomainRouteId route.
        var routeQuote = quote.Quotes.First(q => q.SignableEntity?.RouteId == ControlPlaneApiService.InferHostDomainRouteId);
        var token = await brileVo.PurchaseRouteAccessTokenAsync(controlPlaneUrl, routeQuote, new KeyPair(buyer.PublicKey, seed));
        // GetClustersAsync takes no token argument, so this stored entry, keyed by the control
        // plane URL and route id, is how the test hands it one.
        await Get<ISecureStorage>().StoreBrileVoAccessAsync(new BrileVoAccess
        {
            ServerUrl = controlPlaneUrl,
            RouteId = ControlPlaneApiService.InferHostDomainRouteId,
            EncodedAccessToken = token,
            PurchasedAt = DateTime.UtcNow
        });

        // A cluster registered with that token (the upgrade's registration call).
        var subdomain = "jt" + Guid.NewGuid().ToString("N")[..10];
        using (var http = new HttpClient())
        using (var register = new HttpRequestMessage(HttpMethod.Post, controlPlaneUrl + "/management/tenants")
        {
            Content = JsonContent.Create(new { subdomain })
        })
        {
            register.Headers.TryAddWithoutValidation("brilevo", token);
            Assert.Equal(HttpStatusCode.Created, (await http.SendAsync(register)).StatusCode);
        }

        var clusters = await Get<ControlPlaneApiService>().GetClustersAsync();

        // Assert.Single requires exactly one cluster: the one that was just registered with this
        // new buyer's token.
        var cluster = Assert.Single(clusters);
        Assert.Equal(subdomain, cluster.TenantId);
    }
}
