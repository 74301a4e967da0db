/*
 * Wraps one rate limiter strategy config in observable properties for binding, and
 * ToRateLimiterStrategyConfig copies the same fields back out. DisplayText is a readable summary
 * built from Type and the fields that type uses. It is rebuilt whenever Type or one of those
 * fields changes. Each such change also asks the optional parent pricing option to refresh its
 * rate-limit summary, so edits reach the parent.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CaldaDex.Models.Configuration;

namespace CaldaDex.ViewModels
{
    /// <summary>
    /// ViewModel for a single rate limiter strategy.
    /// </summary>
    public partial class RateLimiterStrategyViewModel : ObservableObject
    {
        /// <summary>
        /// Optional; when null, changes only rebuild DisplayText and no parent is notified.
        /// </summary>
        private readonly PricingOptionViewModel? _parent;

        [ObservableProperty]
        private string _type = string.Empty;

        [ObservableProperty]
        private string _displayText = string.Empty;

        [ObservableProperty]
        private int? _count;

        [ObservableProperty]
        private long? _bytes;

        [ObservableProperty]
        private long? _bytesPerSecond;

        /// <summary>
        /// Copied in and out, but not used in DisplayText and has no change handler, so editing it
        /// does not notify the parent.
        /// </summary>
        [ObservableProperty]
        private ulong? _windowDurationInSeconds;

        [ObservableProperty]
        private int? _credits;

        [ObservableProperty]
        private int? _maxCalls;

        [ObservableProperty]
        private int? _windowSeconds;

        [ObservableProperty]
        private bool _isReadOnly;

        public RateLimiterStrategyViewModel(RateLimiterStrategyConfig config, PricingOptionViewModel? parent = null)
        {
            // Set before the properties below, because those assignments fire the change handlers,
            // which already notify the parent during construction.
            _parent = parent;
            Type = config.Type;
            Count = config.Count;
            Bytes = config.Bytes;
            BytesPerSecond = config.BytesPerSecond;
            WindowDurationInSeconds = config.WindowDurationInSeconds;
            Credits = config.Credits;
            MaxCalls = config.MaxCalls;
            WindowSeconds = config.WindowSeconds;
            
            // Generate display text
            DisplayText = GenerateDisplayText();
        }

        /// <summary>
        /// Builds a new config from current values; DisplayText and IsReadOnly are not carried
        /// over.
        /// </summary>
        public RateLimiterStrategyConfig ToRateLimiterStrategyConfig()
        {
            return new RateLimiterStrategyConfig
            {
                Type = Type,
                Count = Count,
                Bytes = Bytes,
                BytesPerSecond = BytesPerSecond,
                WindowDurationInSeconds = WindowDurationInSeconds,
                Credits = Credits,
                MaxCalls = MaxCalls,
                WindowSeconds = WindowSeconds
            };
        }

        private string GenerateDisplayText()
        {
            // An unknown Type is shown as-is, and a null value prints as empty: CallRate with
            // MaxCalls 10 and WindowSeconds null gives "Max 10 calls per s".
            return Type switch
            {
                "CallCount" => $"Max {Count} calls",
                "CallRate" => $"Max {MaxCalls} calls per {WindowSeconds}s",
                "Credit" => $"Max {Credits} credits",
                "DataLimitUpload" => $"Upload limit: {FormatBytes(Bytes ?? 0)}",
                "DataLimitDownload" => $"Download limit: {FormatBytes(Bytes ?? 0)}",
                "StreamRateUpload" => $"Upload rate: {FormatBytes(BytesPerSecond ?? 0)}/s",
                "StreamRateDownload" => $"Download rate: {FormatBytes(BytesPerSecond ?? 0)}/s",
                _ => Type
            };
        }

        private static string FormatBytes(long bytes)
        {
            // Integer division truncates: 1536 gives "1 KB" and 5,000,000 gives "4 MB". Negative
            // values land in the first arm and print as bytes.
            return bytes switch
            {
                < 1024 => $"{bytes} B",
                < 1024 * 1024 => $"{bytes / 1024} KB",
                < 1024 * 1024 * 1024 => $"{bytes / (1024 * 1024)} MB",
                _ => $"{bytes / (1024 * 1024 * 1024)} GB"
            };
        }

        /// <summary>
        /// Each handler below rebuilds DisplayText first, so the text is current when the parent is
        /// notified.
        /// </summary>
        partial void OnTypeChanged(string value)
        {
            DisplayText = GenerateDisplayText();
            _parent?.RefreshRateLimitsSummary();
        }

        partial void OnCountChanged(int? value)
        {
            DisplayText = GenerateDisplayText();
            _parent?.RefreshRateLimitsSummary();
        }

        partial void OnBytesChanged(long? value)
        {
            DisplayText = GenerateDisplayText();
            _parent?.RefreshRateLimitsSummary();
        }

        partial void OnBytesPerSecondChanged(long? value)
        {
            DisplayText = GenerateDisplayText();
            _parent?.RefreshRateLimitsSummary();
        }

        partial void OnCreditsChanged(int? value)
        {
            DisplayText = GenerateDisplayText();
            _parent?.RefreshRateLimitsSummary();
        }

        partial void OnMaxCallsChanged(int? value)
        {
            DisplayText = GenerateDisplayText();
            _parent?.RefreshRateLimitsSummary();
        }

        partial void OnWindowSecondsChanged(int? value)
        {
            DisplayText = GenerateDisplayText();
            _parent?.RefreshRateLimitsSummary();
        }
    }
}
