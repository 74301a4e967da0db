using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace CaldaDex.Tests.StandIn;

/// <summary>
/// Starts stubs/StandIn (the outside hosts' stand-in) on a free loopback port for the job tests
/// and stops it when they are done. Tests that share it join the "StandIn" collection.
/// </summary>
public sealed class StandInFixture : IDisposable
{
    private static string _url = "";
    private readonly Process _process;

    /// <summary>
    /// The Hugging Face and Civitai providers read their URL once, when their type is first used,
    /// which other tests may do before this fixture starts: so the port is chosen, and those
    /// variables set, when the test assembly loads.
    /// </summary>
    [ModuleInitializer]
    internal static void ChoosePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        _url = $"http://127.0.0.1:{port}";
        Environment.SetEnvironmentVariable("CALDADEX_HF_URL", _url);
        Environment.SetEnvironmentVariable("CALDADEX_CIVITAI_URL", _url);
    }

    public StandInFixture()
    {
        Url = _url;

        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "CaldaDex.sln")))
            root = Path.GetDirectoryName(root) ?? throw new InvalidOperationException("CaldaDex.sln not found");
        var dll = Path.Combine(root, "stubs", "StandIn", "bin", "Debug", "net10.0", "StandIn.dll");

        _process = Process.Start(new ProcessStartInfo("dotnet", [dll, "--urls", Url])
        {
            WorkingDirectory = Path.GetDirectoryName(dll)!,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        using var http = new HttpClient();
        for (var i = 0; i < 300; i++)
        {
            try
            {
                http.GetAsync(Url + "/").GetAwaiter().GetResult();
                return;
            }
            catch (HttpRequestException)
            {
                if (_process.HasExited) break;
                Thread.Sleep(100);
            }
        }
        throw new InvalidOperationException("StandIn did not start on " + Url);
    }

    public string Url { get; }

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill(entireProcessTree: true);
        _process.Dispose();
    }
}

[CollectionDefinition("StandIn")]
public sealed class StandInCollection : ICollectionFixture<StandInFixture>;
