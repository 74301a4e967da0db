using Avalonia;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;

// Every [Fact]/[Theory] runs on the headless Avalonia dispatcher, since some tests create windows
// (HeadlessTestFramework, in place of Avalonia's [AvaloniaTestFramework] whose session disposal races).
[assembly: AvaloniaTestApplication(typeof(CaldaDex.Tests.TestAppBuilder))]
[assembly: TestFramework("CaldaDex.Tests.HeadlessTestFramework", "CaldaDex.Tests")]
[assembly: CaldaDex.Tests.RunDispatcherJobsAfterTest]
// Job tests point process-wide settings (XDG_CONFIG_HOME, CALDADEX_*) at their own folders and stand-ins.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CaldaDex.Tests;

public class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TestApp>()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

public class TestApp : Application
{
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
    }
}
