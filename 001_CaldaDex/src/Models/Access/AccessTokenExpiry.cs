using System.Text;
using System.Web;
using Microsoft.Kiota.Serialization.Json;
using ServerClients.Models;

namespace CaldaDex.Models.Access;

/// <summary>
/// Reads a stored access token (the URL-encoded JSON of an AccessToken) the way
/// UseAccessTokenDialogViewModel does: its expiry and the account it was granted to.
/// </summary>
public static class AccessTokenExpiry
{
    /// <summary>
    /// Timestamps above this (2100-01-01 in seconds) are taken to be in milliseconds.
    /// </summary>
    private const long MillisecondsThreshold = 4102444800L;

    /// <summary>
    /// The token's expiry in UTC, or null when it cannot be decoded or has no expiry.
    /// </summary>
    public static DateTime? GetExpiresAt(string encodedAccessToken)
    {
        var granted = Decode(encodedAccessToken);
        if (granted?.ExpirationUnixTimeStamp == null)
            return null;

        var expirationTime = (long)granted.ExpirationUnixTimeStamp.Value;
        return expirationTime > MillisecondsThreshold
            ? DateTimeOffset.FromUnixTimeMilliseconds(expirationTime).UtcDateTime
            : DateTimeOffset.FromUnixTimeSeconds(expirationTime).UtcDateTime;
    }

    /// <summary>
    /// True while the token has an expiry in the future; an undecodable token is not valid.
    /// </summary>
    public static bool IsValid(string encodedAccessToken)
    {
        return GetExpiresAt(encodedAccessToken) is { } expiresAt && expiresAt > DateTime.UtcNow;
    }

    /// <summary>
    /// The Stellar account (G...) the token was granted to, or null.
    /// </summary>
    public static string? ExtractClientAccount(string encodedAccessToken)
    {
        return Decode(encodedAccessToken)?.ClientAccount;
    }

    private static GrantedAccessToken? Decode(string encodedAccessToken)
    {
        try
        {
            var decodedToken = HttpUtility.UrlDecode(encodedAccessToken);
            using var memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(decodedToken));
            var rootParseNode = new JsonParseNodeFactory().GetRootParseNodeAsync("application/json", memoryStream).GetAwaiter().GetResult();
            return rootParseNode.GetObjectValue(AccessToken.CreateFromDiscriminatorValue)?.SignableEntity?.SignableEntity;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
