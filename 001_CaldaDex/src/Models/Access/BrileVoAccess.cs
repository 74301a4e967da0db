namespace CaldaDex.Models.Access;

/// <summary>
/// An access token bought for one route of a BrileVo server, as kept in secure storage.
/// </summary>
public class BrileVoAccess
{
    public string Id { get; set; } = Guid.NewGuid().ToString();

    public string ServerUrl { get; set; } = string.Empty;

    public string RouteId { get; set; } = string.Empty;

    /// <summary>
    /// The token as the server issued it (URL-encoded JSON), sent in the "brilevo" header.
    /// </summary>
    public string EncodedAccessToken { get; set; } = string.Empty;

    public string ServiceName { get; set; } = string.Empty;

    public string PricingTier { get; set; } = string.Empty;

    public DateTime PurchasedAt { get; set; }
}
