using CaldaDex.Models.App;
using CaldaDex.Models.Hosting;
using CaldaDex.Models.Tasks;
using CaldaDex.Services;
using CaldaDex.Services.BrileVo;
using CaldaDex.Services.Hosts;
using CaldaDex.Services.Hosts.Docker;
using CaldaDex.Services.Hosts.Vast;
using CaldaDex.Services.Storage;
using CaldaDex.Tests.StandIn;
using CaldaDex.ViewModels.Pages;
using Microsoft.Extensions.DependencyInjection;

namespace CaldaDex.Tests.Jobs;

/// <summary>
/// The server jobs through HostingService and the hosting providers in the provider
/// App.ConfigureServices builds, against the Vast and Docker parts of the stand-in.
/// The SSH host is not started for tests, so the provisioning task's SSH steps are left out:
/// renting, starting and waiting go through the provider's IProvisioningOperations calls as the
/// task makes them. Docker's container create needs the image folder stubs/ssh/prepare.sh lays
/// out, so only the connection check runs against it.
/// </summary>
[Collection("StandIn")]
public sealed class ServersJobTests : IAsyncLifetime
{
    // The stand-in's one Vast account (stubs/StandIn/VastHost.cs, VastHost.KnownKey).
    private const string VastKey = "949931f71cccfd8bdd2836a761d64a45d3454e28df60713d88382cfa80fc0a72";

    private static readonly string[] UserFolderVariables = ["HOME", "XDG_CONFIG_HOME", "XDG_DATA_HOME"];

    private readonly StandInFixture _standIn;
    private readonly DirectoryInfo _home = Directory.CreateTempSubdirectory("caldadex-servers-");
    private readonly Dictionary<string, string?> _previous = new();
    private readonly List<Instance> _rented = new();
    private ServiceProvider _services = null!;

    public ServersJobTests(StandInFixture standIn)
    {
        _standIn = standIn;
    }

    public async Task InitializeAsync()
    {
        foreach (var name in UserFolderVariables.Concat(["CALDADEX_VAST_URL", "CALDADEX_TEMPLATES_URL"]))
            _previous[name] = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable("HOME", _home.FullName);
        // GetFolderPath returns "" for a folder that doesn't exist yet.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _home.CreateSubdirectory(".config").FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _home.CreateSubdirectory(".local/share").FullName);
        Environment.SetEnvironmentVariable("CALDADEX_VAST_URL", _standIn.Url);
        Environment.SetEnvironmentVariable("CALDADEX_TEMPLATES_URL", _standIn.Url + "/servers/templates.json");

        _services = new App().ConfigureServices();

        // Unlocked with the master password and loaded, as after start-up.
        _services.GetRequiredService<IMasterPasswordService>().SetMasterPassword("Servers-Job-1");
        await _services.GetRequiredService<IAppSettingsService>().LoadAsync();
    }

    public async Task DisposeAsync()
    {
        var vast = Vast;
        foreach (var instance in _rented)
            if (await vast.GetInstanceAsync(instance.Id) != null)
                await vast.DestroyInstanceAsync(instance);
        await _services.DisposeAsync();
        foreach (var (name, value) in _previous)
            Environment.SetEnvironmentVariable(name, value);
        _home.Delete(recursive: true);
    }

    private VastAiHostingProvider Vast => _services.GetServices<IHostingProvider>().OfType<VastAiHostingProvider>().Single();

    private IHostingService Hosting => _services.GetRequiredService<IHostingService>();

    /// <summary>
    /// The API key stored as the settings page stores it.
    /// </summary>
    private Task SetVastKeyAsync() => Vast.StoreSettingsAsync(new VastAiAppSettings { ApiKey = VastKey });

    /// <summary>
    /// Rents the offer as the provisioning task's create step does (the state as
    /// VastAiHostingProvider.CreateInstanceAsync fills it).
    /// </summary>
    private async Task<(InstanceProvisioningState State, Instance Instance)> RentAsync(int offerId)
    {
        var template = (await _services.GetRequiredService<IBrileVoTemplateService>().GetTemplateAsync("brilevo-server-testnet"))!;
        var state = new InstanceProvisioningState
        {
            Id = Guid.NewGuid().ToString(),
            TemplateId = template.Id,
            OfferId = offerId.ToString(),
            Phase = ProvisioningPhase.CreatingInstance,
            IsFirstDeployment = true,
            ProviderTypeName = Vast.ProviderType,
            ProviderSpecificData = new()
            {
                ["offer_id"] = offerId.ToString(),
                ["docker_image"] = template.DockerImage,
                ["disk_gb"] = template.MinimumSpecs.MinDiskGB.ToString()
            }
        };

        var id = await ((IProvisioningOperations)Vast).CreateInstanceAsync(state, CancellationToken.None);
        var instance = ((IProvisioningOperations)Vast).GetInstance(state)!;
        Assert.Equal(id, instance.Id);
        _rented.Add(instance);
        return (state, instance);
    }

    /// <summary>
    /// Refreshes through HostingService until the instance shows the status (the page's refresh).
    /// </summary>
    private async Task<Instance> RefreshUntilAsync(string instanceId, InstanceStatus status)
    {
        for (var i = 0; i < 40; i++)
        {
            await Hosting.RefreshInstancesAsync(CancellationToken.None);
            var listed = Hosting.Instances.FirstOrDefault(x => x.Id == instanceId);
            if (listed?.Status == status) return listed;
            await Task.Delay(250);
        }
        throw new TimeoutException($"Instance {instanceId} did not reach {status}");
    }

    [Fact]
    public async Task Search_Offers_Filters_And_Sorts_By_Price()
    {
        await SetVastKeyAsync();

        var offers = await Hosting.SearchOffersAsync(new SearchCriteria
        {
            MinGpuMemoryGB = 20,
            MaxHourlyRate = 1.0m,
            SortBy = SearchSortOrder.Price
        });

        // Verified, static-IP, unrented machines with 20+ GB of GPU memory at $1/h or less, cheapest first.
        Assert.Equal(["9100103", "9100101", "9100104", "9100102", "9100107"], offers.Select(o => o.Id));
        Assert.All(offers, o => Assert.Same(Vast, o.Provider));
        Assert.Equal(0.187m, offers[0].HourlyRate);
        Assert.Equal("RTX 3090", offers[0].GpuModel);
    }

    [Fact]
    public async Task Rented_Instance_Reaches_Running_In_The_Instance_List()
    {
        await SetVastKeyAsync();

        var (state, rented) = await RentAsync(9_100_106);

        var listed = await RefreshUntilAsync(rented.Id, InstanceStatus.Running);
        Assert.Equal("brilevo-server-testnet", listed.BrileVoTemplate?.Id);
        Assert.Same(Vast, listed.HostingProvider);
        Assert.Equal("127.0.0.1", listed.SshHost);

        // The task's wait step sees it running with the SSH host to provision over.
        Assert.True(await ((IProvisioningOperations)Vast).WaitForRunningAsync(state, CancellationToken.None));
        Assert.Equal("127.0.0.1", state.SshHost);
    }

    [Fact]
    public async Task Stop_Instance_Shows_Stopped()
    {
        await SetVastKeyAsync();
        var (_, rented) = await RentAsync(9_100_105);
        var listed = await RefreshUntilAsync(rented.Id, InstanceStatus.Creating);
        var updates = new List<InstanceStatus>();
        Hosting.InstancesChanged += (_, e) =>
        {
            if (e.ChangeType == InstanceChangeType.Updated && e.Instance.Id == rented.Id) updates.Add(e.Instance.Status);
        };

        Assert.True(await Hosting.StopInstanceAsync(listed));

        // The Instances page hears of the stop through InstancesChanged, with no refresh.
        Assert.Equal([InstanceStatus.Stopped], updates);
        await RefreshUntilAsync(rented.Id, InstanceStatus.Stopped);
    }

    [Fact]
    public async Task Start_Stopped_Instance_Reaches_Running()
    {
        await SetVastKeyAsync();
        var (state, rented) = await RentAsync(9_100_112);
        Assert.True(await Hosting.StopInstanceAsync(rented));
        await RefreshUntilAsync(rented.Id, InstanceStatus.Stopped);

        // The start task's first step, then its wait.
        await ((IProvisioningOperations)Vast).StartExistingInstanceAsync(state, CancellationToken.None);

        await RefreshUntilAsync(rented.Id, InstanceStatus.Running);
    }

    [Fact]
    public async Task Destroy_Instance_Removes_It()
    {
        await SetVastKeyAsync();
        var (_, rented) = await RentAsync(9_100_109);
        var listed = await RefreshUntilAsync(rented.Id, InstanceStatus.Creating);

        Assert.True(await Hosting.DestroyInstanceAsync(listed));

        Assert.DoesNotContain(Hosting.Instances, i => i.Id == rented.Id);
        Assert.DoesNotContain(await Vast.ListInstancesAsync(CancellationToken.None), i => i.Id == rented.Id);
    }

    [Fact]
    public async Task Cancelled_Refresh_Keeps_Managed_Instances()
    {
        await SetVastKeyAsync();
        var (_, rented) = await RentAsync(9_100_110);
        await RefreshUntilAsync(rented.Id, InstanceStatus.Creating);

        await Hosting.RefreshInstancesAsync(new CancellationToken(canceled: true));

        Assert.Contains(Hosting.Instances, i => i.Id == rented.Id);
    }

    /// <summary>
    /// The stand-in never fails an instance, so the fresh data is given as a refresh passes it to MergeFrom.
    /// </summary>
    [Fact]
    public void Merged_Status_Takes_The_Message_Of_A_Failure_And_Of_The_Recovery()
    {
        var instance = new Instance { HostingProvider = Vast, Id = "21400999", Status = InstanceStatus.Running, StatusMessage = "success, running" };

        instance.MergeFrom(new Instance { HostingProvider = Vast, Id = "21400999", Status = InstanceStatus.Failed, StatusMessage = "Error: no space left on device" });
        Assert.Equal((InstanceStatus.Failed, "Error: no space left on device"), (instance.Status, instance.StatusMessage));

        instance.MergeFrom(new Instance { HostingProvider = Vast, Id = "21400999", Status = InstanceStatus.Running, StatusMessage = "success, running again" });
        Assert.Equal((InstanceStatus.Running, "success, running again"), (instance.Status, instance.StatusMessage));
    }

    /// <summary>
    /// A wildcard exclusion is not sent to the API, so the cheapest stand-in offer (9100103, an RTX 3090)
    /// is still listed, as incompatible. The quick pick runs right after the page opens, before its first
    /// search is done. With no funded machine account the pick deploys nothing.
    /// </summary>
    [Fact]
    public async Task Quick_Select_Lowest_Price_Picks_A_Compatible_Offer()
    {
        await SetVastKeyAsync();
        var template = (await _services.GetRequiredService<IBrileVoTemplateService>().GetTemplateAsync("brilevo-server-testnet"))!;
        template.MinimumSpecs.ExcludedGpuModels = ["RTX-30*"];
        var page = new OfferSelectionPageViewModel(template, Hosting,
            _services.GetRequiredService<IWalletService>(), _services.GetRequiredService<IAppSettingsService>());
        try
        {
            await page.SelectLowestPriceCommand.ExecuteAsync(null);

            Assert.NotNull(page.SelectedOffer);
            Assert.NotEqual("9100103", page.SelectedOffer.Id);
            Assert.True(page.SelectedOffer.Compatibility?.IsCompatible);
        }
        finally
        {
            page.Dispose();
        }
    }

    [Fact]
    public async Task Docker_Remote_Endpoint_Validates()
    {
        var docker = _services.GetRequiredService<DockerHostingProvider>();
        var port = new Uri(_standIn.Url).Port;

        var result = await docker.ValidateSettingsAsync(new DockerAppSettings
        {
            IsEnabled = true,
            EndpointType = DockerEndpointType.Remote,
            RemoteHost = "127.0.0.1",
            RemotePort = port
        });

        Assert.True(result.IsValid, result.Message);
        Assert.Equal("Connected to Docker 24.0.9", result.Message);
    }
}
