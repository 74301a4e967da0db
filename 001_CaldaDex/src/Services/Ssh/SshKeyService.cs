using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Renci.SshNet;

namespace CaldaDex.Services.Ssh;

/// <summary>
/// Creates the SSH key pairs the app uses to reach instances and opens connected SSH, SCP and
/// SFTP clients with them. The private key of each instance is kept as a file (owner read/write
/// only) under the app's data folder, so connections still work after a restart.
/// </summary>
public class SshKeyService
{
    private const int KeySizeBits = 3072;

    private readonly ILogger<SshKeyService>? _logger;
    private readonly string _keysDirectory;

    public SshKeyService(ILogger<SshKeyService>? logger = null)
    {
        _logger = logger;
        _keysDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CaldaDex", "SshKeys");
    }

    /// <summary>
    /// Generates a new key pair for the instance and keeps its private key, replacing an earlier
    /// one. Returns the private key file path and the OpenSSH public key line to install.
    /// </summary>
    public async Task<(string PrivateKeyFile, string PublicKey)> GenerateKeyPairAsync(string instanceId)
    {
        var (privateKeyPem, publicKey) = await Task.Run(() => CreateKeyPair($"brilevo-{instanceId}"));

        Directory.CreateDirectory(_keysDirectory);
        var privateKeyFile = GetPrivateKeyPath(instanceId);
        await File.WriteAllTextAsync(privateKeyFile, privateKeyPem);
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(privateKeyFile, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }

        _logger?.LogInformation("Generated SSH key pair for instance {InstanceId}", instanceId);
        return (privateKeyFile, publicKey);
    }

    /// <summary>
    /// Generates an in-memory key pair for a one-off terminal session. The public key carries the
    /// comment brilevo-ephemeral-{sessionId}, by which the session's key is found and removed from
    /// authorized_keys later.
    /// </summary>
    public static (string PrivateKeyPem, string PublicKey) GenerateEphemeralKeyPair(string sessionId)
        => CreateKeyPair($"brilevo-ephemeral-{sessionId}");

    public async Task<SshClient> CreateSshClientAsync(string instanceId, string host, int port, string user = "root")
    {
        var client = new SshClient(CreateConnectionInfo(instanceId, host, port, user));
        return await ConnectAsync(client, client.ConnectAsync);
    }

    public async Task<ScpClient> CreateScpClientAsync(string instanceId, string host, int port, string user = "root")
    {
        var client = new ScpClient(CreateConnectionInfo(instanceId, host, port, user));
        return await ConnectAsync(client, client.ConnectAsync);
    }

    public async Task<SftpClient> CreateSftpClientAsync(string instanceId, string host, int port, string user = "root")
    {
        var client = new SftpClient(CreateConnectionInfo(instanceId, host, port, user));
        return await ConnectAsync(client, client.ConnectAsync);
    }

    private static async Task<T> ConnectAsync<T>(T client, Func<CancellationToken, Task> connect) where T : IDisposable
    {
        try
        {
            await connect(CancellationToken.None);
            return client;
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    private ConnectionInfo CreateConnectionInfo(string instanceId, string host, int port, string user)
    {
        var privateKeyFile = GetPrivateKeyPath(instanceId);
        if (!File.Exists(privateKeyFile))
        {
            throw new InvalidOperationException($"No SSH key found for instance {instanceId}");
        }

        var keyFile = new PrivateKeyFile(privateKeyFile);
        return new ConnectionInfo(host, port, user, new PrivateKeyAuthenticationMethod(user, keyFile))
        {
            Timeout = TimeSpan.FromSeconds(30)
        };
    }

    private string GetPrivateKeyPath(string instanceId)
    {
        // Ids become file names: anything but letters, digits, '-', '_' and '.' is replaced.
        var safeId = new StringBuilder(instanceId.Length);
        foreach (var c in instanceId)
            safeId.Append(char.IsLetterOrDigit(c) || c is '-' or '_' or '.' ? c : '_');
        return Path.Combine(_keysDirectory, $"{safeId}.key");
    }

    /// <summary>
    /// RSA key pair: the private key as PKCS#1 PEM (read by SSH.NET and OpenSSH), the public key as
    /// an OpenSSH "ssh-rsa" line.
    /// </summary>
    private static (string PrivateKeyPem, string PublicKey) CreateKeyPair(string comment)
    {
        using var rsa = RSA.Create(KeySizeBits);
        var privateKeyPem = rsa.ExportRSAPrivateKeyPem() + "\n";

        var parameters = rsa.ExportParameters(false);
        using var blob = new MemoryStream();
        WriteSshString(blob, Encoding.ASCII.GetBytes("ssh-rsa"));
        WriteSshMpint(blob, parameters.Exponent!);
        WriteSshMpint(blob, parameters.Modulus!);
        var publicKey = $"ssh-rsa {Convert.ToBase64String(blob.ToArray())} {comment}";

        return (privateKeyPem, publicKey);
    }

    private static void WriteSshString(Stream stream, byte[] data)
    {
        var length = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(length, data.Length);
        stream.Write(length);
        stream.Write(data);
    }

    private static void WriteSshMpint(Stream stream, byte[] unsignedBigEndian)
    {
        // A positive mpint whose top bit is set gets a leading zero byte.
        var start = 0;
        while (start < unsignedBigEndian.Length - 1 && unsignedBigEndian[start] == 0)
            start++;
        var value = unsignedBigEndian[start..];
        if ((value[0] & 0x80) != 0)
        {
            var padded = new byte[value.Length + 1];
            value.CopyTo(padded, 1);
            value = padded;
        }
        WriteSshString(stream, value);
    }
}
