using System.Text.Json.Serialization;

namespace CaldaDex.Models.Configuration;

/// <summary>
/// A usage limit of a quote. Type is the discriminator ("$type" in the file, written first):
/// CallCount {Count}, CallRate {MaxCalls, WindowSeconds}, Credit {Credits},
/// DataLimitUpload/DataLimitDownload {Bytes}, StreamRateUpload/StreamRateDownload
/// {BytesPerSecond, WindowDurationInSeconds}. Values of other kinds stay null and are left out.
/// </summary>
public class RateLimiterStrategyConfig
{
    [JsonPropertyName("$type")]
    public string Type { get; set; } = string.Empty;

    public int? Count { get; set; }

    public int? MaxCalls { get; set; }

    public int? WindowSeconds { get; set; }

    public int? Credits { get; set; }

    public long? Bytes { get; set; }

    public long? BytesPerSecond { get; set; }

    public ulong? WindowDurationInSeconds { get; set; }
}
