using CaldaDex.Models.App;
using CaldaDex.Services;
using CaldaDex.Services.Storage;
using Microsoft.Extensions.Logging.Abstractions;

namespace CaldaDex.Tests.Services.Storage;

public class AppSettingsStorageTests
{
    /// <summary>
    /// Settings and provider settings are written encrypted under the user's application data
    /// folder (pointed at a temp folder through XDG_CONFIG_HOME) and read back by a fresh
    /// AppSettingsService; a wrong password cannot read them.
    /// </summary>
    [Fact]
    public async Task Settings_Are_Stored_Encrypted_And_Reloaded()
    {
        var configHome = Directory.CreateTempSubdirectory("caldadex-storage-");
        var previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome.FullName);
        try
        {
            var master = new MasterPasswordService(NullLogger<MasterPasswordService>.Instance);
            master.SetMasterPassword("Correct-Horse-1");
            using var storage = new CrossPlatformSecureStorage(
                NullLogger<CrossPlatformSecureStorage>.Instance, new PasswordService(), master);

            // With a native keychain the entries would go to the user's real store: only the
            // encrypted-file backend (no keyring, as on CI) is exercised here.
            if (!storage.ProviderName.Contains("File Storage"))
            {
                return;
            }

            await storage.StoreAppSettingsAsync(new AppSettings { Theme = "Amoled", SetupComplete = true });
            await storage.StoreProviderSettingsAsync("Docker", new DockerAppSettings { IsEnabled = true, RemoteHost = "10.0.0.5", RemotePort = 2400 });

            var settingsFile = Path.Combine(configHome.FullName, "CaldaDex", "SecureStorage", "AppSettings.account");
            Assert.True(File.Exists(settingsFile));
            Assert.DoesNotContain("Amoled", System.Text.Encoding.UTF8.GetString(await File.ReadAllBytesAsync(settingsFile)));

            var reloaded = new AppSettingsService(storage, master, NullLogger<AppSettingsService>.Instance);
            await reloaded.LoadAsync();

            Assert.Equal("Amoled", reloaded.Settings.Theme);
            Assert.True(reloaded.Settings.SetupComplete);
            var docker = reloaded.Settings.GetProviderSettings<DockerAppSettings>();
            Assert.NotNull(docker);
            Assert.True(docker.IsEnabled);
            Assert.Equal("10.0.0.5", docker.RemoteHost);
            Assert.Equal(2400, docker.RemotePort);

            await Assert.ThrowsAsync<InvalidPasswordException>(() => storage.RetrieveAppSettingsAsync("Wrong-Horse-1"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
            configHome.Delete(true);
        }
    }

    /// <summary>
    /// Updating an account's metadata while its secret cannot be read (the master password is
    /// wrong) fails and leaves the stored secret in place.
    /// </summary>
    [Fact]
    public async Task Account_Update_With_Unreadable_Secret_Keeps_The_Secret()
    {
        var configHome = Directory.CreateTempSubdirectory("caldadex-storage-");
        var previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome.FullName);
        try
        {
            var master = new MasterPasswordService(NullLogger<MasterPasswordService>.Instance);
            master.SetMasterPassword("Correct-Horse-1");
            using var storage = new CrossPlatformSecureStorage(
                NullLogger<CrossPlatformSecureStorage>.Instance, new PasswordService(), master);
            if (!storage.ProviderName.Contains("File Storage"))
            {
                return;
            }
            var account = new CaldaDex.Models.Account.AccountInfo { PublicKey = "GABC", Alias = "Main" };
            Assert.True(await storage.CreateAccountAsync(account, "SSECRET"));

            master.SetMasterPassword("Wrong-Horse-1");
            Assert.False(await storage.UpdateAccountAsync(account));

            master.SetMasterPassword("Correct-Horse-1");
            Assert.Equal("SSECRET", await storage.RetrieveAccountSecretAsync("GABC"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
            configHome.Delete(true);
        }
    }
}
