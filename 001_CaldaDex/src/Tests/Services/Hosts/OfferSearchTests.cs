using System.Text.Json;
using CaldaDex.Models.App;
using CaldaDex.Models.Hosting;
using CaldaDex.Services.BrileVo;
using CaldaDex.Services.Hosts;
using CaldaDex.Services.Status;
using CaldaDex.Services.Storage;
using Microsoft.Extensions.Logging.Abstractions;
using CaldaDex.Tests.Services.Library;

namespace CaldaDex.Tests.Services.Hosts;

/// <summary>
/// Offer search through HostingService across the Vast.ai provider (its client answered by a fake
/// handler) and the private-VM provider (one registered VM).
/// </summary>
public class OfferSearchTests
{
    // Three Vast.ai offers; gpu_ram and gpu_total_ram are not typed fields, so they come back
    // through the extension data.
    private const string VastOffers = """
        {"success": true, "offers": [
          {"id": 101, "gpu_name": "RTX 4090", "num_gpus": 1, "gpu_ram": 24576, "gpu_total_ram": 24576,
           "cpu_ram": 65536.0, "cpu_cores_effective": 16.0, "disk_space": 200.0, "dph_total": 0.9,
           "reliability2": 0.99, "geolocation": "Sweden, SE", "compute_cap": 890, "cuda_max_good": 12.4,
           "driver_version": "550.54", "rentable": true, "rented": false, "verified": true},
          {"id": 102, "gpu_name": "RTX 3090", "num_gpus": 1, "gpu_ram": 24576, "gpu_total_ram": 24576,
           "cpu_ram": 32768.0, "cpu_cores_effective": 8.0, "disk_space": 100.0, "dph_total": 0.3,
           "reliability2": 0.90, "geolocation": "Texas, US", "compute_cap": 860, "cuda_max_good": 12.2,
           "driver_version": "535.10", "rentable": true, "rented": false, "verified": true},
          {"id": 103, "gpu_name": "A100 SXM4", "num_gpus": 1, "gpu_ram": 81920, "gpu_total_ram": 81920,
           "cpu_ram": 131072.0, "cpu_cores_effective": 32.0, "disk_space": 500.0, "dph_total": 0.6,
           "reliability2": 0.995, "geolocation": "Quebec, CA", "compute_cap": 800, "cuda_max_good": 12.4,
           "driver_version": "550.54", "rentable": true, "rented": false, "verified": true}
        ]}
        """;

    private static (HostingService Service, FakeHttpHandler Vast) CreateService()
    {
        var vastHandler = new FakeHttpHandler((_, _) => FakeHttpHandler.Json(VastOffers));

        var settings = new InMemoryAppSettingsService();
        settings.Settings.ProviderSettings.Add(new PrivateVMAppSettings
        {
            VMs = { new PrivateVMEntry { Id = "privatevm_0123456789abcdef0123456789abcdef", Name = "lab box", SshHost = "10.0.0.5", SshPort = 22, SshUsername = "root" } }
        });

        var providers = new IHostingProvider[]
        {
            Providers.Vast(vastHandler, settings),
            Providers.PrivateVM(settings, Stub.Of<ISecureStorage>())
        };

        var service = new HostingService(
            Stub.Of<IBrileVoService>(),
            Stub.Of<IWalletService>(),
            providers,
            Stub.Of<ISecureStorage>(),
            Stub.Of<IStatusService>(),
            NullLogger<HostingService>.Instance);
        return (service, vastHandler);
    }

    /// <summary>
    /// The search criteria reach Vast.ai as query filters of the offer search.
    /// </summary>
    [Fact]
    public async Task Criteria_Become_Vast_Query_Filters()
    {
        var (service, vast) = CreateService();

        await service.SearchOffersAsync(new SearchCriteria
        {
            MaxHourlyRate = 1.5m,
            MinGpuMemoryGB = 16,
            MinReliabilityScore = 95,
            MinDownloadSpeedMbps = 200,
            PreferredGpuModels = new List<string> { "RTX 4090", "RTX 3090" },
            MaxResults = 20
        });

        var (request, body) = Assert.Single(vast.Requests);
        Assert.Equal(HttpMethod.Put, request.Method);
        Assert.Equal("/api/v0/search/asks/", request.RequestUri!.AbsolutePath);

        var q = JsonDocument.Parse(body!).RootElement.GetProperty("q");
        Assert.Equal("on-demand", q.GetProperty("type").GetString());
        Assert.Equal(20, q.GetProperty("limit").GetInt32());
        Assert.True(q.GetProperty("rentable").GetProperty("eq").GetBoolean());
        Assert.Equal(1.5, q.GetProperty("dph_total").GetProperty("lte").GetDouble());
        Assert.Equal(16000, q.GetProperty("gpu_ram").GetProperty("gte").GetInt32());
        Assert.Equal(0.95, q.GetProperty("reliability2").GetProperty("gte").GetDouble(), 3);
        Assert.Equal(200, q.GetProperty("inet_down").GetProperty("gte").GetDouble());
        Assert.Equal(new[] { "RTX 4090", "RTX 3090" },
            q.GetProperty("gpu_name").GetProperty("in").EnumerateArray().Select(e => e.GetString()));
    }

    /// <summary>
    /// Offers of every provider come back in one list in the requested order.
    /// </summary>
    [Fact]
    public async Task Offers_From_All_Providers_Are_Merged_And_Sorted()
    {
        var (service, _) = CreateService();

        var byPrice = await service.SearchOffersAsync(new SearchCriteria { SortBy = SearchSortOrder.Price });
        Assert.Equal(new[] { "privatevm_0123456789abcdef0123456789abcdef", "102", "103", "101" }, byPrice.Select(o => o.Id));
        Assert.Equal(new[] { "Private VMs", "Vast.ai", "Vast.ai", "Vast.ai" }, byPrice.Select(o => o.Provider.ProviderDisplayName));

        var byReliability = await service.SearchOffersAsync(new SearchCriteria { SortBy = SearchSortOrder.Reliability });
        Assert.Equal(new[] { "privatevm_0123456789abcdef0123456789abcdef", "103", "101", "102" }, byReliability.Select(o => o.Id));
    }

    /// <summary>
    /// MaxResults caps the merged list, after sorting.
    /// </summary>
    [Fact]
    public async Task MaxResults_Caps_The_Merged_List()
    {
        var (service, _) = CreateService();

        var offers = await service.SearchOffersAsync(new SearchCriteria { SortBy = SearchSortOrder.Price, MaxResults = 2 });

        Assert.Equal(new[] { "privatevm_0123456789abcdef0123456789abcdef", "102" }, offers.Select(o => o.Id));
    }

    /// <summary>
    /// Figures Vast.ai sends outside the typed fields (gpu_ram in MB) are read as numbers.
    /// </summary>
    [Fact]
    public async Task Vast_Offer_Fields_From_Extension_Data_Are_Read()
    {
        var (service, _) = CreateService();

        var offers = await service.SearchOffersAsync(new SearchCriteria { SortBy = SearchSortOrder.Price });

        var a100 = offers.Single(o => o.Id == "103");
        Assert.Equal(80, a100.GpuMemoryGB);
        Assert.Equal(80, a100.GpuTotalRamGB);
        Assert.Equal(128, a100.MemoryGB);
        Assert.Equal(0.6m, a100.HourlyRate);
        Assert.Equal(800, a100.ComputeCapability);
    }
}
