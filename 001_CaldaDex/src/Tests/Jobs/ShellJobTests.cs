using Avalonia.Headless.XUnit;
using CaldaDex.Services;
using CaldaDex.Tests.StandIn;
using CaldaDex.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace CaldaDex.Tests.Jobs;

/// <summary>
/// The shell's navigation job through MainWindowViewModel and NavigationService in the service
/// provider App.ConfigureServices builds, with user data in a temp folder (HOME, XDG_CONFIG_HOME,
/// XDG_DATA_HOME) and the Instances page's Vast.ai listing going to the stand-in.
/// </summary>
[Collection("StandIn")]
public sealed class ShellJobTests : IDisposable
{
    private readonly DirectoryInfo _home = Directory.CreateTempSubdirectory("caldadex-shell-");
    private readonly Dictionary<string, string?> _previous = new();

    public ShellJobTests(StandInFixture standIn)
    {
        // GetFolderPath returns "" for a folder that doesn't exist yet, so the folders are made.
        foreach (var (name, value) in new[]
        {
            ("HOME", _home.FullName), ("XDG_CONFIG_HOME", _home.CreateSubdirectory(".config").FullName),
            ("XDG_DATA_HOME", _home.CreateSubdirectory(".local/share").FullName), ("CALDADEX_VAST_URL", standIn.Url),
        })
        {
            _previous[name] = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, value);
        }
    }

    public void Dispose()
    {
        foreach (var (name, value) in _previous)
            Environment.SetEnvironmentVariable(name, value);
        _home.Delete(true);
    }

    /// <summary>
    /// Each sidebar page, asked for by name as the MCP tool does, becomes the current page as its
    /// own view model (Services last: the window opens on it, so asking first would change nothing).
    /// </summary>
    [AvaloniaFact]
    public async Task Navigating_By_Name_Shows_Each_Pages_View_Model()
    {
        using var services = new App().ConfigureServices();
        var window = services.GetRequiredService<MainWindowViewModel>();
        var navigation = services.GetRequiredService<INavigationService>();

        foreach (var (page, viewModel) in new[]
        {
            ("YourAccess", typeof(YourAccessViewModel)), ("MLModels", typeof(MLModelsViewModel)), ("Instances", typeof(ServersViewModel)),
            ("Clusters", typeof(ClustersViewModel)), ("Wallet", typeof(WalletViewModel)), ("Settings", typeof(SettingsViewModel)),
            ("Services", typeof(MarketplaceBrowseViewModel)),
        })
        {
            await window.NavigateToPageByNameAsync(page);
            Assert.IsType(viewModel, navigation.CurrentPage);
        }
    }
}
