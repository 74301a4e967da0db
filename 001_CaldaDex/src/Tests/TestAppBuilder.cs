using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Themes.Fluent;

// Every [Fact]/[Theory] runs on the headless Avalonia dispatcher, since some tests create windows.
// The test framework starts its session only under xunit's "aggressive" parallel algorithm
// (xunit.runner.json); with the default one every test fails with a NullReferenceException.
[assembly: AvaloniaTestApplication(typeof(CaldaDex.Tests.TestAppBuilder))]
[assembly: AvaloniaTestFramework]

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
