using System.Reflection;
using System.Web;
using CaldaDex.Models.Library;
using CaldaDex.Services;
using CaldaDex.Services.Library;
using CaldaDex.Services.Storage;
using Microsoft.Extensions.Logging.Abstractions;

namespace CaldaDex.Tests.Services.Library;

public class HuggingFaceHubSearchTests
{
    private const string OneModel = "[{\"id\":\"org/tiny-llama\",\"pipeline_tag\":\"text-generation\",\"library_name\":\"transformers\",\"downloads\":1200,\"likes\":7}]";

    /// <summary>
    /// Each provider gets its own handler, so Requests holds only the calls of one test.
    /// </summary>
    private static (HuggingFaceHubModelProvider Provider, CapturingHandler Handler) CreateProvider()
    {
        var handler = new CapturingHandler(OneModel);
        var provider = new HuggingFaceHubModelProvider(
            DefaultsProxy.Create<ISecureStorage>(),
            new MasterPasswordService(NullLogger<MasterPasswordService>.Instance),
            new InMemoryAppSettingsService());
        // The provider makes its own client; the test swaps in one that answers locally.
        typeof(HuggingFaceHubModelProvider)
            .GetField("_httpClient", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(provider, new HttpClient(handler));
        return (provider, handler);
    }

    [Fact]
    public async Task BrowserFilters_ReachTheHubQuery()
    {
        var (provider, handler) = CreateProvider();

        await provider.SearchModelsAsync(new HuggingFaceSearchParameters
        {
            Query = "llama",
            TaskFilter = "text-generation",
            LibraryFilter = "transformers",
            SortOrder = "Most Likes",
            Limit = 20,
            Page = 3
        });

        var request = Assert.Single(handler.Requests);
        Assert.Equal("/api/models", request.RequestUri!.AbsolutePath);
        var query = HttpUtility.ParseQueryString(request.RequestUri.Query);
        Assert.Equal("llama", query["search"]);
        Assert.Equal("text-generation", query["filter"]);
        Assert.Equal("transformers", query["library_name"]);
        // The browser's label "Most Likes" must be translated into the hub's sort key "likes".
        Assert.Equal("likes", query["sort"]);
        Assert.Equal("20", query["limit"]);
        // Page is 1-based and skip = (Page - 1) * Limit. Here (3 - 1) * 20 = 40.
        Assert.Equal("40", query["skip"]);
    }

    [Fact]
    public async Task SearchResult_IsTheTypeTheBrowserReads()
    {
        var (provider, _) = CreateProvider();

        var result = await provider.SearchModelsAsync(new HuggingFaceSearchParameters { Query = "llama" });

        // The browser reads a HuggingFaceSearchResult, so a base or other result type would fail
        // here.
        var hubResult = Assert.IsType<HuggingFaceSearchResult>(result);
        var model = Assert.Single(hubResult.Models);
        Assert.Equal("org/tiny-llama", model.Id);
        Assert.Equal("transformers", model.LibraryName);
    }
}
