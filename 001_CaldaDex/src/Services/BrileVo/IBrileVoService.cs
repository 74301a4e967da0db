using CaldaDex.Models.Account;
using ServerClients.Models;

namespace CaldaDex.Services.BrileVo;

/// <summary>
/// Service for interacting with BrileVo servers and NanoSub functionality
/// </summary>
public interface IBrileVoService
{
    /// <summary>
    /// Request a NanoSub quote from an BrileVo server
    /// </summary>
    /// <param name="serverUrl">The BrileVo server URL</param>
    /// <returns>Quote with pricing information</returns>
    Task<Quote> RequestQuoteAsync(string serverUrl);
    
    /// <summary>
    /// Get available routes from an BrileVo server
    /// </summary>
    /// <param name="serverUrl">The BrileVo server URL</param>
    /// <returns>List of available routes with descriptions and pricing</returns>
    Task<List<ProxiedRoute>> GetRoutesAsync(string serverUrl);

    /// <summary>
    /// Purchase NanoSub subscription from an BrileVo server
    /// </summary>
    /// <param name="quote">The NanoSub quote</param>
    /// <param name="buyerPrivateKey">Buyer's Stellar private key to sign the transaction</param>
    /// <returns>Purchase result with transaction hash and expiration</returns>
    Task<PurchaseResult> PurchaseNanosubscriptionAsync(Quote quote, string buyerPrivateKey);

    /// <summary>
    /// Completes BrileVo purchase flow by exchanging a Nanosubscription credential for an access token.
    /// Returns the access token.
    /// </summary>
    Task<AccessToken> CompleteBrileVoPurchaseAsync(PurchaseResult purchase);

    /// <summary>
    /// Gets a route-specific access token for a proxied route.
    /// </summary>
    /// <param name="serverUrl">The BrileVo server URL</param>
    /// <param name="routeQuote">Signed route quote from POST /serial_proxied_route_endpoints/{canonical_path_key}</param>
    /// <param name="buyerAccount">Buyer's Stellar keypair information</param>
    /// <returns>A raw access token string that can be used as a Bearer token</returns>
    Task<string> PurchaseRouteAccessTokenAsync(string serverUrl, SignedEntityOfRouteQuote routeQuote, KeyPair buyerAccount);

    /// <summary>
    /// Generate a new Ed25519 signing key pair for NanoSub operations
    /// </summary>
    /// <returns>Ed25519 key pair</returns>
    Task<KeyPair> GenerateSigningKeyPairAsync();

    /// <summary>
    /// Sign a message using Ed25519 private key
    /// </summary>
    /// <param name="message">Message to sign</param>
    /// <param name="privateKey">Private key in Stellar format</param>
    /// <returns>Signature bytes</returns>
    byte[] SignMessage(byte[] message, string privateKey);

    /// <summary>
    /// Verify an Ed25519 signature
    /// </summary>
    /// <param name="message">Message that was signed</param>
    /// <param name="signature">Signature bytes</param>
    /// <param name="publicKey">Public key to verify against</param>
    /// <returns>True if signature is valid</returns>
    bool VerifySignature(byte[] message, byte[] signature, string publicKey);
}
