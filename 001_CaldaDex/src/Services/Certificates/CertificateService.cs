using System;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace CaldaDex.Services.Certificates;

/// <summary>
/// Creates the self-signed TLS certificate an instance's service serves HTTPS with.
/// </summary>
public class CertificateService
{
    private readonly ILogger<CertificateService>? _logger;

    public CertificateService(ILogger<CertificateService>? logger = null)
    {
        _logger = logger;
    }

    /// <summary>
    /// Generates a self-signed server certificate for the subject (host name or IP address, also
    /// its subject alternative name) and returns it as PFX bytes with the random password that
    /// protects them.
    /// </summary>
    public Task<(byte[] PfxBytes, string Password)> GenerateSelfSignedCertificateAsync(string subject)
    {
        return Task.Run(() =>
        {
            using var rsa = RSA.Create(2048);

            var name = new X500DistinguishedNameBuilder();
            name.AddCommonName(subject);

            var request = new CertificateRequest(name.Build(), rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

            var san = new SubjectAlternativeNameBuilder();
            if (IPAddress.TryParse(subject, out var ipAddress))
                san.AddIpAddress(ipAddress);
            else
                san.AddDnsName(subject);
            request.CertificateExtensions.Add(san.Build());
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(
                X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
                new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false)); // server authentication

            var notBefore = DateTimeOffset.UtcNow.AddDays(-1);
            using var certificate = request.CreateSelfSigned(notBefore, notBefore.AddYears(5));

            var password = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
            var pfxBytes = certificate.Export(X509ContentType.Pfx, password);

            _logger?.LogInformation("Generated self-signed certificate for {Subject}", subject);
            return (pfxBytes, password);
        });
    }
}
