using CaldaDex.Models.Access;
using Microsoft.Kiota.Serialization.Json;
using ServerClients.Models;

namespace CaldaDex.Tests.Models.Access;

public class AccessTokenExpiryTests
{
    private const string ClientAccount = "GCLIENTACCOUNTFORTESTS";

    /// <summary>
    /// A token as servers issue it and the app stores it: the URL-escaped Kiota JSON of an
    /// AccessToken.
    /// </summary>
    private static string EncodeToken(double expirationUnixTimeStamp)
    {
        var token = new AccessToken
        {
            SignableEntity = new SignedEntityOfGrantedAccessToken
            {
                SignableEntity = new GrantedAccessToken
                {
                    RouteId = "weather",
                    ClientAccount = ClientAccount,
                    ExpirationUnixTimeStamp = expirationUnixTimeStamp
                },
                Signature = "c2ln",
                SigningPubkey = "GSERVER"
            }
        };
        using var writer = new JsonSerializationWriter();
        writer.WriteObjectValue(null, token);
        using var reader = new StreamReader(writer.GetSerializedContent());
        return Uri.EscapeDataString(reader.ReadToEnd());
    }

    /// <summary>
    /// The expiry is read from the granted token inside the encoded access token.
    /// </summary>
    [Fact]
    public void Expiry_Is_Decoded_From_The_Encoded_Token()
    {
        var expiresAt = DateTimeOffset.UtcNow.AddHours(1);

        var decoded = AccessTokenExpiry.GetExpiresAt(EncodeToken(expiresAt.ToUnixTimeSeconds()));

        Assert.Equal(expiresAt.ToUnixTimeSeconds(), new DateTimeOffset(decoded!.Value).ToUnixTimeSeconds());
    }

    /// <summary>
    /// A token is valid until its expiry and not after.
    /// </summary>
    [Fact]
    public void Token_Is_Valid_Only_Before_Its_Expiry()
    {
        Assert.True(AccessTokenExpiry.IsValid(EncodeToken(DateTimeOffset.UtcNow.AddMinutes(5).ToUnixTimeSeconds())));
        Assert.False(AccessTokenExpiry.IsValid(EncodeToken(DateTimeOffset.UtcNow.AddMinutes(-5).ToUnixTimeSeconds())));
    }

    /// <summary>
    /// An expiry given in milliseconds means the same moment as in seconds.
    /// </summary>
    [Fact]
    public void Expiry_In_Milliseconds_Is_Recognised()
    {
        var expiresAt = DateTimeOffset.UtcNow.AddDays(2);

        var decoded = AccessTokenExpiry.GetExpiresAt(EncodeToken(expiresAt.ToUnixTimeMilliseconds()));

        Assert.Equal(expiresAt.ToUnixTimeSeconds(), new DateTimeOffset(decoded!.Value).ToUnixTimeSeconds());
    }

    /// <summary>
    /// The account the token was granted to comes from the token.
    /// </summary>
    [Fact]
    public void Client_Account_Is_Extracted()
    {
        Assert.Equal(ClientAccount, AccessTokenExpiry.ExtractClientAccount(EncodeToken(DateTimeOffset.UtcNow.ToUnixTimeSeconds())));
    }

    /// <summary>
    /// Something that is not a token is never valid.
    /// </summary>
    [Fact]
    public void Undecodable_Token_Is_Not_Valid()
    {
        Assert.False(AccessTokenExpiry.IsValid("not%20a%20token"));
    }
}
