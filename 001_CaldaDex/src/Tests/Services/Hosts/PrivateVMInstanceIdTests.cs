using CaldaDex.Models.App;
using CaldaDex.Models.Hosting;
using CaldaDex.Services.Hosts.PrivateVM;
using CaldaDex.Services.Ssh;
using CaldaDex.Services.Storage;
using Microsoft.Extensions.Logging;
using CaldaDex.Tests.Services.Library;
using System.Reflection;

namespace CaldaDex.Tests.Services.Hosts;

/// <summary>
/// Private-VM instance ids are privatevm_{vmId}_{containerName}, where the VM id is itself
/// privatevm_{guid} and container names hold underscores too.
/// </summary>
public class PrivateVMInstanceIdTests
{
    private const string VmId = "privatevm_0123456789abcdef0123456789abcdef";
    private const string ContainerName = "brilevo_testnet-server_20250101_120000";
    private const string InstanceId = "privatevm_" + VmId + "_" + ContainerName;

    private static InMemoryAppSettingsService SettingsWithVm()
    {
        var settings = new InMemoryAppSettingsService();
        settings.Settings.ProviderSettings.Add(new PrivateVMAppSettings
        {
            // Port 1 on loopback: nothing listens, so any SSH attempt fails at once.
            VMs = { new PrivateVMEntry { Id = VmId, Name = "lab box", SshHost = "127.0.0.1", SshPort = 1, SshUsername = "root" } }
        });
        return settings;
    }

    /// <summary>
    /// GetInstanceAsync finds the VM named in the id: it goes on to fetch that VM's SSH key.
    /// </summary>
    [Fact]
    public async Task GetInstance_Finds_The_VM_Named_In_The_Id()
    {
        var storage = Stub.Of<ISecureStorage>(out var secureStorage);
        var provider = Providers.PrivateVM(SettingsWithVm(), secureStorage);

        await provider.GetInstanceAsync(InstanceId);

        var keyRequest = Assert.Single(storage.Calls, c => c.Method == nameof(ISecureStorage.RetrieveSshKeyAsync));
        Assert.Equal(VmId, keyRequest.Args[0]);
    }

    /// <summary>
    /// The file service finds the VM from an instance id alone (no metadata): it gets as far as
    /// looking for that VM's SSH key.
    /// </summary>
    [Fact]
    public async Task FileService_Finds_The_VM_From_The_Instance_Id()
    {
        var fileService = new PrivateVMFileService(new RecordingLogger<PrivateVMFileService>());
        var provider = Providers.PrivateVM(SettingsWithVm(), Stub.Of<ISecureStorage>(), fileService);
        var instance = new Instance { Id = InstanceId, HostingProvider = provider };

        var (success, _, error) = await fileService.ExecuteCommandAsync(instance, "true");

        Assert.False(success);
        Assert.Equal($"SSH key not found for VM {VmId}", error);
    }

    /// <summary>
    /// A command for a container runs through sh -c inside it, so its operators don't run on the
    /// VM host.
    /// </summary>
    [Fact]
    public async Task Container_Commands_Run_Through_Sh_C()
    {
        var logger = new RecordingLogger<PrivateVMFileService>();
        var fileService = new PrivateVMFileService(logger);
        var storage = Stub.Of<ISecureStorage>(out var secureStorage);
        storage.Answers[nameof(ISecureStorage.RetrieveSshKeyAsync)] = _ => SshKeyService.GenerateEphemeralKeyPair("test").PrivateKeyPem;
        var provider = Providers.PrivateVM(SettingsWithVm(), secureStorage, fileService);
        var instance = new Instance { Id = InstanceId, HostingProvider = provider };

        await fileService.ExecuteCommandAsync(instance, "mkdir -p /data && echo 'done'");

        // The command sent to the VM host over SSH, as the file service logs it.
        var sent = Assert.Single(logger.Values("Command"), c => c is string s && s.StartsWith("docker exec"));
        Assert.Equal($"docker exec {ContainerName} sh -c 'mkdir -p /data && echo '\\''done'\\'''", sent);
    }

    /// <summary>
    /// A running container reads as Running both from docker ps ("Up 2 hours") and from docker
    /// inspect's .State.Status ("running").
    /// </summary>
    [Theory]
    [InlineData("Up 2 hours")]
    [InlineData("running")]
    public void Running_Container_Status_Is_Running(string statusText)
    {
        var provider = Providers.PrivateVM(SettingsWithVm(), Stub.Of<ISecureStorage>());
        var parse = typeof(PrivateVMHostingProvider).GetMethod("ParseDockerStatus", BindingFlags.NonPublic | BindingFlags.Instance)!;

        Assert.Equal(InstanceStatus.Running, parse.Invoke(provider, new object[] { statusText }));
    }
}

/// <summary>
/// Keeps the structured values of every log entry.
/// </summary>
public class RecordingLogger<T> : ILogger<T>
{
    private readonly List<IReadOnlyList<KeyValuePair<string, object?>>> _entries = new();

    public IEnumerable<object?> Values(string name)
    {
        lock (_entries)
            return _entries.SelectMany(e => e).Where(kv => kv.Key == name).Select(kv => kv.Value).ToList();
    }

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
    public bool IsEnabled(LogLevel logLevel) => true;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        if (state is IReadOnlyList<KeyValuePair<string, object?>> values)
            lock (_entries)
                _entries.Add(values);
    }
}
