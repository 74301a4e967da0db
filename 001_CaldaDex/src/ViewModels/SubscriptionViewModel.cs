/*
 * Holds a subscription's dates, price and usage and formats them as display strings for binding,
 * with Status as the one observable field. One constructor builds a new subscription from a
 * ServiceViewModel with a fixed price and limit and random usage, and the other restores every
 * value as given. UpdateStatus changes the status after construction.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CaldaDex.ViewModels.Import;

namespace CaldaDex.ViewModels
{
    public partial class SubscriptionViewModel : ObservableObject
    {
        public string Id { get; }
        public string ServiceName { get; }
        public DateTime StartDate { get; }
        public DateTime EndDate { get; }
        [ObservableProperty] private SubscriptionStatus _status;
        public decimal MonthlyPrice { get; }
        public int ApiCallsThisMonth { get; }
        public int MonthlyLimit { get; }
        
        public string StatusIcon => Status switch
        {
            SubscriptionStatus.Active => "🟢",
            SubscriptionStatus.Expiring => "🟡",
            SubscriptionStatus.Expired => "🔴",
            SubscriptionStatus.Cancelled => "❌",
            _ => "⚪"
        };
        
        public string StatusColor => Status switch
        {
            SubscriptionStatus.Active => "#38A169",
            SubscriptionStatus.Expiring => "#D69E2E",
            SubscriptionStatus.Expired => "#E53E3E",
            SubscriptionStatus.Cancelled => "#E53E3E",
            _ => "#A0AEC0"
        };
        
        public string StatusDisplay => Status.ToString();
        /// <summary>
        /// Formats with two decimals, so 19.99 becomes "$19.99/month".
        /// </summary>
        public string MonthlyPriceDisplay => $"${MonthlyPrice:F2}/month";
        public string UsageDisplay => $"{ApiCallsThisMonth:N0} / {MonthlyLimit:N0} calls";
        /// <summary>
        /// Divides as double so the fraction survives: 12,500 of 50,000 gives "25.0%", and a zero
        /// or negative limit gives "0%" without dividing.
        /// </summary>
        public string UsagePercentage => MonthlyLimit > 0 ? $"{(double)ApiCallsThisMonth / MonthlyLimit * 100:F1}%" : "0%";
        /// <summary>
        /// TimeSpan.Days truncates toward zero, so less than one full day left already reads
        /// "Expired".
        /// </summary>
        public string DaysRemainingDisplay => (EndDate - DateTime.UtcNow).Days <= 0 ? "Expired" : $"{(EndDate - DateTime.UtcNow).Days} days remaining";
        
        public SubscriptionViewModel(ServiceViewModel service, DateTime startDate, DateTime endDate, SubscriptionStatus status)
        {
            Id = $"sub_{DateTime.UtcNow.Ticks}";
            ServiceName = service.Name;
            StartDate = startDate;
            EndDate = endDate;
            Status = status;
            MonthlyPrice = 19.99m;
            // The upper bound of Next is exclusive, so usage lands between 1000 and 14999.
            ApiCallsThisMonth = Random.Shared.Next(1000, 15000);
            MonthlyLimit = 50000; // Default monthly limit
        }
        
        /// <summary>
        /// Restores a subscription from stored values, with no defaults or random data.
        /// </summary>
        public SubscriptionViewModel(string serviceName, string id, DateTime startDate, DateTime endDate, SubscriptionStatus status, decimal monthlyPrice, int apiCallsThisMonth, int monthlyLimit)
        {
            Id = id;
            ServiceName = serviceName;
            StartDate = startDate;
            EndDate = endDate;
            Status = status;
            MonthlyPrice = monthlyPrice;
            ApiCallsThisMonth = apiCallsThisMonth;
            MonthlyLimit = monthlyLimit;
        }
        
        public void UpdateStatus(SubscriptionStatus newStatus)
        {
            Status = newStatus;
        }
    }
}
