using CaldaDex.Models.App;
using CaldaDex.Models.Configuration;
using CaldaDex.Models.Hosting;
using CaldaDex.Models.Library;
using CaldaDex.Models.Templates;
using CaldaDex.Services;
using CaldaDex.Services.BrileVo;
using CaldaDex.Services.Hosts;
using CaldaDex.Services.Library;
using CaldaDex.Services.Status;
using CaldaDex.Services.Storage;
using CaldaDex.Services.Transfer;
using CaldaDex.Tests.Services.Hosts;
using CaldaDex.Tests.Services.Library;
using CaldaDex.Tests.StandIn;
using CaldaDex.ViewModels;
using CaldaDex.ViewModels.ModelSource;
using Microsoft.Extensions.Logging.Abstractions;

namespace CaldaDex.Tests.Jobs;

/// <summary>
/// The ML model jobs against the stand-ins: Hugging Face and Civitai searches, details and paging
/// through their providers and the HF browser, adding a remote model to the library and seeing it
/// on the ML Models page, and the template catalogue.
/// </summary>
[Collection("StandIn")]
public class ModelsJobTests : IDisposable
{
    private const string KnownHfToken = "hf_StandInReadTokenForTheLocalHub0001";
    private const string KnownCivitaiKey = "civitai-standin-key-0000000000000001";

    private readonly string _root = Directory.CreateTempSubdirectory("caldadex-models-jobs-").FullName;
    private readonly MasterPasswordService _masterPassword = new(NullLogger<MasterPasswordService>.Instance);
    private readonly CrossPlatformSecureStorage _secureStorage;
    private readonly InMemoryAppSettingsService _settings = new();

    public ModelsJobTests(StandInFixture standIn)
    {
        Environment.SetEnvironmentVariable("CALDADEX_TEMPLATES_URL", standIn.Url + "/servers/templates.json");

        // The secure storage keeps its files under the user's config folder, read when it is made.
        _masterPassword.SetMasterPassword("Correct-Horse-1");
        var previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(_root, "config")).FullName);
        try
        {
            _secureStorage = new CrossPlatformSecureStorage(
                NullLogger<CrossPlatformSecureStorage>.Instance, new PasswordService(), _masterPassword);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
        }
    }

    public void Dispose()
    {
        _secureStorage.Dispose();
        _masterPassword.Dispose();
        Directory.Delete(_root, recursive: true);
    }

    private async Task<HuggingFaceHubModelProvider> HuggingFaceWithTokenAsync()
    {
        var provider = new HuggingFaceHubModelProvider(_secureStorage, _masterPassword, _settings);
        await provider.StoreSettingsAsync(new HuggingFaceHubAppSettings { ApiToken = KnownHfToken });
        return provider;
    }

    private async Task<CivitaiModelProvider> CivitaiWithKeyAsync(string key)
    {
        var provider = new CivitaiModelProvider(_secureStorage, _masterPassword, _settings);
        await provider.StoreSettingsAsync(new CivitaiAppSettings { ApiKey = key });
        return provider;
    }

    private async Task<HuggingFaceModelBrowserViewModel> BrowserWithDetailAsync(string modelId)
    {
        var provider = await HuggingFaceWithTokenAsync();
        var browser = new HuggingFaceModelBrowserViewModel(provider, _secureStorage);
        var found = (HuggingFaceSearchResult)await provider.SearchModelsAsync(new HuggingFaceSearchParameters { Query = modelId });
        await browser.ViewModelDetailCommand.ExecuteAsync(Assert.Single(found.Models));
        Assert.Null(browser.ErrorMessage);
        return browser;
    }

    [Fact]
    public async Task HuggingFace_SearchWithFilters_PagesThroughTheHub()
    {
        var provider = await HuggingFaceWithTokenAsync();
        var search = new HuggingFaceSearchParameters
        {
            TaskFilter = "text-generation",
            LibraryFilter = "transformers",
            SortOrder = "Most Likes",
            Limit = 2,
            Page = 1
        };

        var first = (HuggingFaceSearchResult)await provider.SearchModelsAsync(search);
        search.Page = 2;
        var second = (HuggingFaceSearchResult)await provider.SearchModelsAsync(search);

        Assert.Equal(new[] { "northwind-ai/northwind-7b-instruct", "textsmith/gpt-mini-124m" }, first.Models.Select(m => m.ModelId));
        Assert.True(first.HasMore);
        // The private fine-tune is listed only for its owner's token.
        Assert.Equal(new[] { "northwind-ai/tinychat-1b", "standin-user/tinychat-1b-support-ft" }, second.Models.Select(m => m.ModelId));
        Assert.All(first.Models.Concat(second.Models), m => Assert.Equal("text-generation", m.PipelineTag));
    }

    [Fact]
    public async Task HuggingFace_ModelDetail_ListsItsFilesWithSizes()
    {
        var browser = await BrowserWithDetailAsync("watercolor-lora-sdxl");

        var detail = Assert.IsType<HuggingFaceModelDetail>(browser.ModelDetail);
        Assert.Equal("openrail++", detail.License);
        Assert.Equal(224 * 1024, detail.Files.Single(f => f.Name == "watercolor_sdxl.safetensors").Size);
        Assert.Equal(detail.Files.Sum(f => f.Size), detail.TotalSize);
        // A LoRA repo is an adapter: its root weights are picked, the card and attributes are not.
        Assert.Equal(ModelKind.Adapter, browser.SelectedKind);
        Assert.Equal(new[] { "pytorch_lora_weights.safetensors", "watercolor_sdxl.safetensors" },
            browser.SelectableFiles.Where(f => f.IsSelected).Select(f => f.Name).OrderBy(n => n));
        Assert.Contains(browser.SelectableFiles, f => f.Name == "README.md" && !f.IsSelected);
    }

    [Fact]
    public async Task Civitai_SearchLoadMoreAndDetail_WithTheKnownKey()
    {
        var provider = await CivitaiWithKeyAsync(KnownCivitaiKey);
        var search = new CivitaiSearchParameters { TypeFilter = "All", SortOrder = "Most Downloaded", Limit = 4 };

        var first = (CivitaiSearchResult)await provider.SearchModelsAsync(search);
        Assert.True(first.HasMore);
        search.Cursor = first.NextCursor;
        var more = (CivitaiSearchResult)await provider.SearchModelsAsync(search);

        Assert.Equal(4, first.Models.Count);
        Assert.NotEmpty(more.Models);
        Assert.Empty(first.Models.Select(m => m.Id).Intersect(more.Models.Select(m => m.Id)));
        var downloads = first.CivitaiModels.Concat(more.CivitaiModels).Select(m => m.TotalDownloads).ToList();
        Assert.Equal(downloads.OrderByDescending(d => d), downloads);
        Assert.DoesNotContain(first.CivitaiModels.Concat(more.CivitaiModels), m => m.IsNsfw);

        var detail = (CivitaiModelDetail)await provider.GetModelDetailAsync("103");
        Assert.Equal("Watercolor Wash", detail.Name);
        Assert.Equal("LORA", detail.CivitaiType);
        Assert.Contains("watercolor", detail.CivitaiTrainedWords);
        Assert.False(string.IsNullOrEmpty(detail.CivitaiDownloadUrl));
    }

    [Fact]
    public async Task Civitai_UnknownKey_IsRefused()
    {
        var provider = new CivitaiModelProvider(_secureStorage, _masterPassword, _settings);

        var refused = await provider.ValidateSettingsAsync(new CivitaiAppSettings { ApiKey = "civitai-not-a-key" });
        var accepted = await provider.ValidateSettingsAsync(new CivitaiAppSettings { ApiKey = KnownCivitaiKey });

        Assert.False(refused.IsValid);
        Assert.True(accepted.IsValid, accepted.Message);
        Assert.Equal("standin-artist", accepted.Details["Username"]);
    }

    [Fact]
    public async Task RemoteModel_AddedToTheLibrary_IsListedOnTheModelsPage()
    {
        var browser = await BrowserWithDetailAsync("watercolor-lora-sdxl");
        var picked = browser.GetSelectedModel()!;

        var library = CreateLibrary();
        await library.AddModelToLibraryAsync(picked);

        // A fresh library and page over the same folder, as after a restart.
        using var page = CreateModelsPage(CreateLibrary());
        await page.RefreshAsync();
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();

        var listed = Assert.Single(page.AvailableModels, m => m.Model.Id == "HuggingFace:pixelforge/watercolor-lora-sdxl");
        Assert.True(listed.Model.IsRemote);
        Assert.Equal(ModelKind.Adapter, listed.Kind);
        Assert.Equal(new[] { "pytorch_lora_weights.safetensors", "watercolor_sdxl.safetensors" }, listed.Model.SelectedFiles!.OrderBy(n => n));
    }

    [Fact]
    public async Task TemplateCatalogue_IsFetchedFromTheCatalogueServer()
    {
        var status = new StatusService();
        var templates = new BrileVoTemplateService(NullLogger<BrileVoTemplateService>.Instance,
            new HttpClient { Timeout = TimeSpan.FromSeconds(10) }, status, _settings);

        var all = await templates.GetTemplatesAsync();

        Assert.NotEmpty(all);
        // The embedded fallback says "built-in"; only a fetched catalogue says this.
        Assert.Equal($"Loaded {all.Count} templates from remote catalog", status.MainStatusTask.Description);
        Assert.All(all, t => Assert.False(string.IsNullOrEmpty(t.DockerImage)));
    }

    [Fact]
    public async Task TensorFlowDeployment_FailedConfigRead_WritesNoConfig()
    {
        var commands = Stub.Of<IHostFileService>(out var fileService);
        commands.Answers[nameof(IHostFileService.ExecuteCommandAsync)] = _ => (false, string.Empty, "connection reset");

        await TensorFlowDeploymentProvider().FinalizeDeploymentAsync(new MLModel { Name = "added" }, TensorFlowInstance(fileService), "/models/added/1");

        // Writing the config back would drop the entries of the models already deployed.
        Assert.DoesNotContain(commands.Calls, c => ((string)c.Args[1]!).StartsWith("cat >"));
    }

    [Fact]
    public async Task TensorFlowDeployments_FinalizingAtOnce_KeepBothEntries()
    {
        var config = "model_config_list {\n}";
        var commands = Stub.Of<IHostFileService>(out var fileService);
        var provider = TensorFlowDeploymentProvider();
        var instance = TensorFlowInstance(fileService);
        var second = Task.CompletedTask;
        var secondStarted = false;
        commands.Answers[nameof(IHostFileService.ExecuteCommandAsync)] = args =>
        {
            var command = (string)args[1]!;
            if (command.StartsWith("cat >"))
            {
                config = command[(command.IndexOf('\n') + 1)..];
                return (true, string.Empty, string.Empty);
            }
            var read = config;
            // The second finalization starts after the first has read the config, before it writes.
            if (!secondStarted)
            {
                secondStarted = true;
                second = provider.FinalizeDeploymentAsync(new MLModel { Name = "second" }, instance, "/models/second/1");
            }
            return (true, read, string.Empty);
        };

        await provider.FinalizeDeploymentAsync(new MLModel { Name = "first" }, instance, "/models/first/1");
        await second;

        Assert.Contains("name: \"first\"", config);
        Assert.Contains("name: \"second\"", config);
    }

    private BrileVoLibraryService CreateLibrary()
    {
        var settings = new InMemoryAppSettingsService();
        settings.Settings.ProviderSettings.Add(new LocalModelsProviderAppSettings
        {
            ModelsDirectoryPath = Path.Combine(_root, "Library", "Models")
        });
        var local = new LocalModelFileProvider(NullLogger<LocalModelFileProvider>.Instance, _secureStorage, _masterPassword,
            settings, new Lazy<IEnumerable<IModelFileProvider>>(() => Array.Empty<IModelFileProvider>()));
        return new BrileVoLibraryService(local, Array.Empty<IModelDeploymentProvider>(), CreateHosting());
    }

    private HostingService CreateHosting() => new(DefaultsProxy.Create<IBrileVoService>(), DefaultsProxy.Create<IWalletService>(),
        Array.Empty<IHostingProvider>(), _secureStorage, new StatusService(), NullLogger<HostingService>.Instance);

    private MLModelsViewModel CreateModelsPage(ILibraryService library) => new(
        CreateHosting(),
        library,
        new NavigationService(),
        new BrileVoTemplateService(NullLogger<BrileVoTemplateService>.Instance, new HttpClient(), null, _settings),
        DefaultsProxy.Create<IWalletService>(),
        new StatusService(),
        _secureStorage);

    private DefaultModelDeploymentProvider TensorFlowDeploymentProvider() => new(Stub.Of<IHostingService>(),
        Stub.Of<IBrileVoTemplateService>(), Stub.Of<ITransferService>(),
        new InstanceModelFileProvider(Stub.Of<IHostingService>(), _secureStorage, _settings, NullLogger<InstanceModelFileProvider>.Instance),
        _secureStorage, NullLogger<DefaultModelDeploymentProvider>.Instance);

    private static Instance TensorFlowInstance(IHostFileService fileService)
    {
        Stub.Of<IHostingProvider>(out var host).Answers["get_FileService"] = _ => fileService;
        return new Instance
        {
            Id = "tf-instance",
            HostingProvider = host,
            BrileVoTemplate = new BrileVoTemplate
            {
                ModelDeploymentConfiguration = new ModelDeploymentConfiguration { ServingFramework = ServingFramework.TensorFlowServing }
            }
        };
    }
}
