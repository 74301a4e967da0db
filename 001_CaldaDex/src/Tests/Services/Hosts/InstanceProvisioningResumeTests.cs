using Avalonia.Headless.XUnit;
using CaldaDex.Models.Hosting;
using CaldaDex.Models.Tasks;
using CaldaDex.Models.Templates;
using CaldaDex.Services;
using CaldaDex.Services.BrileVo;
using CaldaDex.Services.Certificates;
using CaldaDex.Services.Hosts;
using CaldaDex.Services.Ssh;
using CaldaDex.Services.Storage;
using CaldaDex.Services.Tasks;
using Microsoft.Extensions.Logging.Abstractions;

namespace CaldaDex.Tests.Services.Hosts;

/// <summary>
/// A provisioning task restored from its saved state carries on at the phase it stopped at,
/// without repeating the phases already done.
/// </summary>
[Collection("PersistedTaskSettings")]
public class InstanceProvisioningResumeTests
{
    private const string AppSettingsJson = """
        {"Kestrel": {"Endpoints": {"Https": {"Url": "https://*:443", "Certificate": {"Path": "", "Password": ""}}}},
         "BrileVoProxy": {"MachineAccountRecipients": []}}
        """;

    [AvaloniaFact]
    public async Task Restored_Task_Resumes_At_Its_Saved_Phase()
    {
        var directory = Path.Combine(Path.GetTempPath(), "caldadex-provisioning-" + Guid.NewGuid().ToString("N"));
        var masterPassword = new MasterPasswordService(NullLogger<MasterPasswordService>.Instance);
        masterPassword.SetMasterPassword("correct horse battery staple");
        PersistedTaskSettings.TasksDirectory = directory;
        PersistedTaskSettings.PasswordService = new PasswordService();
        PersistedTaskSettings.MasterPasswordService = masterPassword;

        try
        {
            // Stopped after the instance was created, running, keyed and given its certificate.
            var state = new InstanceProvisioningState
            {
                Id = "prov-1",
                InstanceId = "4242",
                TemplateId = "testnet-server",
                MachineAccountPublicKey = "GABCDEFGHIJKLMNOPQRSTUVWXYZ234567ABCDEFGHIJKLMNOPQRSTUVW",
                IsFirstDeployment = true,
                SigningKey = "SSECRETSEEDFORTESTS",
                SigningKeyDerived = true,
                SshHost = "127.0.0.1",
                SshPort = 2222,
                SshKeyGenerated = true,
                SshKeyAttached = true,
                CertificateGenerated = true,
                CertificateUploaded = true,
                CertificatePath = "/certs/brilevo.pfx",
                CertificatePassword = "pfx-password",
                Phase = ProvisioningPhase.DownloadingConfiguration,
                ProviderTypeName = "VastAi"
            };
            var operations = new RecordingOperations(AppSettingsJson);
            var template = new BrileVoTemplate { Id = "testnet-server", Name = "Testnet server" };

            var task = InstanceProvisioningTask.FromPersistedState(
                state,
                operations,
                new SshKeyService(),
                new CertificateService(),
                _ => Task.FromResult(template),
                Stub.Of<IWalletService>(),
                Stub.Of<IBrileVoService>());

            await task.ResumeAsync();

            Assert.Equal(StatusTaskState.Completed, task.State);
            Assert.Equal(ProvisioningPhase.Completed, state.Phase);

            // Nothing before the saved phase ran again.
            Assert.DoesNotContain(nameof(IProvisioningOperations.CreateInstanceAsync), operations.Calls);
            Assert.DoesNotContain(nameof(IProvisioningOperations.StartExistingInstanceAsync), operations.Calls);
            Assert.DoesNotContain(nameof(IProvisioningOperations.WaitForRunningAsync), operations.Calls);
            Assert.DoesNotContain(nameof(IProvisioningOperations.AttachSshKeyAsync), operations.Calls);
            Assert.DoesNotContain(nameof(IProvisioningOperations.CreateDirectoryAsync), operations.Calls);

            // The remaining phases ran in order: read the configuration, write it back with the
            // certificate and machine account, start the services.
            Assert.Equal(
                new[]
                {
                    nameof(IProvisioningOperations.DownloadFileAsync),
                    nameof(IProvisioningOperations.UploadFileAsync),
                    nameof(IProvisioningOperations.ExecuteCommandAsync)
                },
                operations.Calls.Where(c => c != nameof(IProvisioningOperations.GetInstance)));
            var uploaded = Assert.Single(operations.Uploads);
            Assert.Equal(template.StandardPaths.AppSettings, uploaded.Path);
            Assert.Contains("/certs/brilevo.pfx", uploaded.Content);
            Assert.Contains(state.MachineAccountPublicKey, uploaded.Content);
            Assert.Contains("/startup.sh", Assert.Single(operations.Commands));
        }
        finally
        {
            if (Directory.Exists(directory))
                Directory.Delete(directory, recursive: true);
        }
    }

    /// <summary>
    /// Stopped after the SSH key was generated but before it was attached: the resumed run
    /// attaches a key before going on. The key file goes under XDG_DATA_HOME in a temp folder.
    /// </summary>
    [AvaloniaFact]
    public async Task Restored_Task_Attaches_A_Generated_But_Unattached_Key()
    {
        var home = Directory.CreateTempSubdirectory("caldadex-provisioning-home-");
        var previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        var masterPassword = new MasterPasswordService(NullLogger<MasterPasswordService>.Instance);
        masterPassword.SetMasterPassword("correct horse battery staple");
        PersistedTaskSettings.TasksDirectory = home.CreateSubdirectory("tasks").FullName;
        PersistedTaskSettings.PasswordService = new PasswordService();
        PersistedTaskSettings.MasterPasswordService = masterPassword;

        try
        {
            // GetFolderPath returns "" for a folder that doesn't exist yet, so the folder is made.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home.CreateSubdirectory(".local/share").FullName);
            var state = new InstanceProvisioningState
            {
                Id = "prov-2",
                InstanceId = "4243",
                TemplateId = "testnet-server",
                MachineAccountPublicKey = "GABCDEFGHIJKLMNOPQRSTUVWXYZ234567ABCDEFGHIJKLMNOPQRSTUVW",
                IsFirstDeployment = false,
                SigningKey = "SSECRETSEEDFORTESTS",
                SigningKeyDerived = true,
                SshHost = "127.0.0.1",
                SshPort = 2222,
                SshKeyGenerated = true,
                SshKeyAttached = false,
                Phase = ProvisioningPhase.AttachingSshKey,
                ProviderTypeName = "VastAi"
            };
            var operations = new RecordingOperations(AppSettingsJson);
            var template = new BrileVoTemplate { Id = "testnet-server", Name = "Testnet server" };

            var task = InstanceProvisioningTask.FromPersistedState(
                state,
                operations,
                new SshKeyService(),
                new CertificateService(),
                _ => Task.FromResult(template),
                Stub.Of<IWalletService>(),
                Stub.Of<IBrileVoService>());

            await task.ResumeAsync();

            Assert.Equal(StatusTaskState.Completed, task.State);
            Assert.True(state.SshKeyAttached);
            Assert.Equal(
                new[] { nameof(IProvisioningOperations.AttachSshKeyAsync), nameof(IProvisioningOperations.ExecuteCommandAsync) },
                operations.Calls.Where(c => c != nameof(IProvisioningOperations.GetInstance)));
            Assert.True(File.Exists(Path.Combine(home.FullName, ".local/share/CaldaDex/SshKeys/4243.key")));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previousDataHome);
            home.Delete(recursive: true);
        }
    }

    private class RecordingOperations : IProvisioningOperations
    {
        private readonly string _configuration;

        public RecordingOperations(string configuration) => _configuration = configuration;

        public List<string> Calls { get; } = new();
        public List<(string Path, string Content)> Uploads { get; } = new();
        public List<string> Commands { get; } = new();

        public Task<string> CreateInstanceAsync(InstanceProvisioningState state, CancellationToken cancellationToken)
        {
            Calls.Add(nameof(CreateInstanceAsync));
            return Task.FromResult("9999");
        }

        public Task StartExistingInstanceAsync(InstanceProvisioningState state, CancellationToken cancellationToken)
        {
            Calls.Add(nameof(StartExistingInstanceAsync));
            return Task.CompletedTask;
        }

        public Task<bool> WaitForRunningAsync(InstanceProvisioningState state, CancellationToken cancellationToken)
        {
            Calls.Add(nameof(WaitForRunningAsync));
            return Task.FromResult(true);
        }

        public Task<bool> AttachSshKeyAsync(InstanceProvisioningState state, string publicKey, CancellationToken cancellationToken)
        {
            Calls.Add(nameof(AttachSshKeyAsync));
            return Task.FromResult(true);
        }

        public Task<bool> UploadFileAsync(InstanceProvisioningState state, string remotePath, byte[] content, CancellationToken cancellationToken)
        {
            Calls.Add(nameof(UploadFileAsync));
            Uploads.Add((remotePath, System.Text.Encoding.UTF8.GetString(content)));
            return Task.FromResult(true);
        }

        public Task<string?> DownloadFileAsync(InstanceProvisioningState state, string remotePath, CancellationToken cancellationToken)
        {
            Calls.Add(nameof(DownloadFileAsync));
            return Task.FromResult<string?>(_configuration);
        }

        public Task<(bool success, string output, string error)> ExecuteCommandAsync(InstanceProvisioningState state, string command, CancellationToken cancellationToken)
        {
            Calls.Add(nameof(ExecuteCommandAsync));
            Commands.Add(command);
            return Task.FromResult((true, "", ""));
        }

        public Task<bool> CreateDirectoryAsync(InstanceProvisioningState state, string remotePath, CancellationToken cancellationToken)
        {
            Calls.Add(nameof(CreateDirectoryAsync));
            return Task.FromResult(true);
        }

        public Instance GetInstance(InstanceProvisioningState state)
        {
            Calls.Add(nameof(GetInstance));
            return new Instance { Id = state.InstanceId, HostingProvider = Stub.Of<IHostingProvider>() };
        }
    }
}
