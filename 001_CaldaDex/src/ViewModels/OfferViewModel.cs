namespace CaldaDex.ViewModels;

using CaldaDex.Models.Hosting;
using CaldaDex.Services.Hosts;
using CommunityToolkit.Mvvm.ComponentModel;

/// <summary>
/// View model for marketplace offer display.
/// When used for display-only scenarios (e.g., carousels), use the constructor that takes the display values.
/// </summary>
public partial class OfferViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// Changing the compatibility result also raises change notifications for the four properties
    /// derived from it, so bound visuals refresh together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CompatibilityBorderColor))]
    [NotifyPropertyChangedFor(nameof(CompatibilityBadge))]
    [NotifyPropertyChangedFor(nameof(CompatibilityReason))]
    [NotifyPropertyChangedFor(nameof(HasCompatibilityBadge))]
    private CompatibilityResult? _compatibility;

    /// <summary>Gets the unique offer identifier</summary>
    public string Id { get; }

    /// <summary>Gets the GPU model name</summary>
    public string GpuModel { get; }

    /// <summary>Gets the hardware specifications summary</summary>
    public string Specifications { get; }

    /// <summary>Gets the hourly price in USD</summary>
    public decimal HourlyPrice { get; }

    /// <summary>Gets the host location</summary>
    public string Location { get; }

    /// <summary>Gets the uptime percentage</summary>
    public int UptimePercentage { get; }

    /// <summary>Gets the offer badge (e.g., "Best Value" with an icon glyph)</summary>
    public string? Badge { get; }

    /// <summary>Gets the original offer if created from Offer domain model</summary>
    public Offer? OriginalOffer { get; }

    // Display properties
    public string HourlyPriceDisplay => $"${HourlyPrice:F2}/hour";
    /// <summary>
    /// Assumes a 30-day month of round-the-clock use, so 0.50 per hour shows as 360 per month,
    /// rounded to whole dollars.
    /// </summary>
    public string MonthlyPriceDisplay => $"${HourlyPrice * 24 * 30:F0}/month";
    public string LocationDisplay => $"📍 {Location}";
    public string ReliabilityDisplay => $"🔒 {UptimePercentage}% reliable";

    // Compatibility visual helpers
    public string CompatibilityBorderColor => Compatibility switch
    {
        { IsCompatible: true, IsRecommended: true } => "#38A169", // Green
        { IsCompatible: true } => "#D69E2E", // Yellow
        { IsCompatible: false } => "#E53E3E", // Red
        _ => "#A0AEC0", // Gray (no service selected)
    };

    /// <summary>
    /// Arm order matters: a recommended result must be tested before the plain compatible arm, or
    /// it would never be reached. A null result yields an empty badge.
    /// </summary>
    public string CompatibilityBadge => Compatibility switch
    {
        { IsCompatible: true, IsRecommended: true } => "Recommended",
        { IsCompatible: true } => "Compatible",
        { IsCompatible: false } => "Incompatible",
        _ => string.Empty,
    };

    public string CompatibilityReason => Compatibility?.Reason ?? string.Empty;

    /// <summary>
    /// A null result means no service is selected, so no badge is shown.
    /// </summary>
    public bool HasCompatibilityBadge => Compatibility is not null;

    /// <summary>
    /// Gets the badge display color based on badge text
    /// </summary>
    public string BadgeColor
    {
        get
        {
            // Matching is on the exact badge text, glyph included. Any badge text not listed here,
            // or a null badge, gets the default color.
            return Badge switch
            {
                "\uF06D Best Value" => "#E53E3E", // secondary-500
                "⚡ High Performance" => "#805AD5", // purple
                "\uF51E Budget Friendly" => "#38A169", // success-500
                _ => "#4299E1" // info-500
            };
        }
    }

    /// <summary>
    /// Creates a view model from an abstract offer.
    /// </summary>
    /// <param name="offer">Source offer</param>
    public OfferViewModel(Offer offer)
    {
        OriginalOffer = offer;
        Id = offer.Id;
        GpuModel = offer.GpuModel;
        Specifications = offer.Specifications;
        HourlyPrice = offer.HourlyRate;
        Location = offer.Location;
        // The reliability score is scaled by 100 and truncated toward zero, so 0.987 becomes 98
        // rather than 99.
        UptimePercentage = (int)(offer.ReliabilityScore * 100);
        // The badge is fixed when the view model is built and does not follow later changes to the
        // offer.
        Badge = DetermineBadge(offer);
    }

    /// <summary>
    /// Creates a view model for display-only scenarios (e.g., carousels, demos).
    /// </summary>
    /// <param name="id">Offer ID</param>
    /// <param name="gpuModel">GPU model name</param>
    /// <param name="specifications">Specifications summary</param>
    /// <param name="hourlyPrice">Hourly price in USD</param>
    /// <param name="location">Location</param>
    /// <param name="uptimePercentage">Uptime percentage</param>
    /// <param name="badge">Display badge</param>
    public OfferViewModel(
        string id,
        string gpuModel,
        string specifications,
        decimal hourlyPrice,
        string location,
        int uptimePercentage,
        string? badge)
    {
        // Offers built this way have no source offer, so calling ToOffer on them throws.
        OriginalOffer = null;
        Id = id;
        GpuModel = gpuModel;
        Specifications = specifications;
        HourlyPrice = hourlyPrice;
        Location = location;
        UptimePercentage = uptimePercentage;
        Badge = badge;
    }

    /// <summary>
    /// Converts this view model back to an abstract offer.
    /// Currently returns the original offer if available.
    /// </summary>
    /// <returns>Abstract offer.</returns>
    public Offer ToOffer()
    {
        // If we have the original offer, return it
        if (OriginalOffer is not null)
        {
            // Returns the same instance passed to the constructor, not a copy.
            return OriginalOffer;
        }

        // If no original offer is available (e.g., created from design-time data),
        // we cannot construct a full offer with all required properties.
        // This method should only be called on view models created with the constructor that takes an Offer.
        throw new System.InvalidOperationException(
            "Cannot convert OfferViewModel to abstract offer: OriginalOffer is not available. " +
            "This typically happens with design-time data.");
    }

    /// <summary>
    /// Rules are checked in order and the first match wins. An offer that is both cheap and
    /// reliable gets the first badge even with 24 GB or more of memory. An offer that matches no
    /// rule still gets a badge.
    /// </summary>
    private static string DetermineBadge(Offer offer)
    {
        // Both conditions must hold. The price must be strictly below 2.00 and the 0-1 score
        // strictly above 0.95.
        if (offer.ReliabilityScore > 0.95 && offer.HourlyRate < 2.0m) return "\uF06D Best Value";
        // 24 GB counts as high performance, because the comparison is inclusive.
        if (offer.GpuMemoryGB >= 24) return "⚡ High Performance";
        if (offer.HourlyRate < 1.50m) return "\uF51E Budget Friendly";
        return "\uF390 Available";
    }
}
