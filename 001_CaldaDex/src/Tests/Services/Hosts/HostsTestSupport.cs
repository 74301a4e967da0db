using System.Net;
using System.Text;
using CaldaDex.Models.App;
using CaldaDex.Services;
using CaldaDex.Services.BrileVo;
using CaldaDex.Services.Certificates;
using CaldaDex.Services.Hosts.PrivateVM;
using CaldaDex.Services.Hosts.Vast;
using CaldaDex.Services.Ssh;
using CaldaDex.Services.Storage;
using Microsoft.Extensions.Logging.Abstractions;
using CaldaDex.Services.Hosts.Vast.Client;
using CaldaDex.Tests.Services.Library;

namespace CaldaDex.Tests.Services.Hosts;

/// <summary>
/// The hosting providers built from their real classes, with stubs for the services the tested
/// paths don't use.
/// </summary>
public static class Providers
{
    public static VastAiHostingProvider Vast(HttpMessageHandler handler, IAppSettingsService? settings = null)
    {
        var client = new BrileVoVastClient(new HttpClient(handler)) { BaseUrl = "http://vast.test" };
        var sshKeys = new SshKeyService();
        return new VastAiHostingProvider(
            client,
            sshKeys,
            Stub.Of<ISecureStorage>(),
            Stub.Of<IMasterPasswordService>(),
            settings ?? new InMemoryAppSettingsService(),
            Stub.Of<IBrileVoTemplateService>(),
            new VastAiHostingFileService(new SshFileService(sshKeys, NullLogger<SshFileService>.Instance)),
            new CertificateService(),
            Stub.Of<IWalletService>(),
            Stub.Of<IBrileVoService>(),
            NullLogger<CaldaDex.Services.Hosts.HostingProviderBase>.Instance);
    }

    public static PrivateVMHostingProvider PrivateVM(IAppSettingsService settings, ISecureStorage secureStorage, PrivateVMFileService? fileService = null)
    {
        return new PrivateVMHostingProvider(
            fileService ?? new PrivateVMFileService(NullLogger<PrivateVMFileService>.Instance),
            secureStorage,
            Stub.Of<IMasterPasswordService>(),
            settings,
            Stub.Of<IBrileVoTemplateService>(),
            new SshKeyService(),
            new CertificateService(),
            Stub.Of<IWalletService>(),
            Stub.Of<IBrileVoService>(),
            NullLogger<CaldaDex.Services.Hosts.HostingProviderBase>.Instance);
    }
}
