using Avalonia;
using CaldaDex.Services.DeepLink;
using Serilog;
using Velopack;

namespace CaldaDex;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        VelopackApp.Build().Run();

        // A second copy hands its brilevo:// link (or "activate") to the running copy and exits.
        if (!SingleInstanceManager.TryAcquireLock(args))
            return;

        try
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        finally
        {
            SingleInstanceManager.ReleaseLock();
            Log.CloseAndFlush();
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
