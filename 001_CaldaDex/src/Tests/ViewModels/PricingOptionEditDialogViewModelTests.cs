/*
 * Drives the pricing page and its edit dialog without a host. A one-route configuration is loaded
 * into ServiceConfigurationViewModel as an instance's cached configuration, and every service the
 * page gets is a null proxy. OpenEditDialogAsync polls until the page shows the route's option,
 * then builds the dialog from the page's own lists. Save runs the dialog's save and then the
 * option's route update, and the tests read the result back from the page's current configuration.
 */
using System.Reflection;
using CaldaDex.Models.Configuration;
using CaldaDex.Models.Hosting;
using CaldaDex.Services.Hosts;
using CaldaDex.Services.Status;
using CaldaDex.Services.Storage;
using CaldaDex.ViewModels;

namespace CaldaDex.Tests.ViewModels;

public class PricingOptionEditDialogViewModelTests
{
    /// <summary>
    /// Answers every call of an interface with nothing: completed tasks, null results.
    /// </summary>
    public class NullProxy<T> : DispatchProxy where T : class
    {
        /// <summary>
        /// Each call returns a fresh proxy whose Invoke answers every member of the interface.
        /// </summary>
        public static T Create() => DispatchProxy.Create<T, NullProxy<T>>();

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            var returnType = targetMethod!.ReturnType;
            if (returnType == typeof(Task))
                return Task.CompletedTask;
            if (returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof(Task<>))
            {
                var resultType = returnType.GetGenericArguments()[0];
                // A Task<T> needs Task.FromResult for a T known only at run time, hence the
                // reflection; value types get their default and reference types null, so Task<int>
                // completes with 0 and Task<string> with null.
                return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(resultType)
                    .Invoke(null, new[] { resultType.IsValueType ? Activator.CreateInstance(resultType) : null });
            }
            // Synchronous members get the default for value types and null for void and reference
            // types.
            return returnType.IsValueType && returnType != typeof(void) ? Activator.CreateInstance(returnType) : null;
        }
    }

    /// <summary>
    /// One route with one quote priced at 1_000_000 micro-units, which is a price of 1 on the scale
    /// asserted below (2.5 gives 2_500_000); Quote0Name in the metadata names the quote at index 0.
    /// </summary>
    private static BrileVoConfiguration Configuration() => new()
    {
        Routes = new Dictionary<string, RouteConfig>
        {
            ["weather"] = new RouteConfig
            {
                RouteId = "weather",
                ClusterId = "backend",
                Match = new RouteMatchConfig { Path = "/api/weather/{**catch-all}" },
                Metadata = new Dictionary<string, string> { ["Description"] = "Weather", ["Quote0Name"] = "Basic" },
                Quotes = new List<QuoteConfig>
                {
                    new QuoteConfig
                    {
                        ServerFundsRecipient = "GRECIPIENT",
                        Currency = Currency.USDC,
                        PricingStrategy = new PricingStrategyConfig { Type = "Basic", Duration = 86400, MicroUnitPrice = 1_000_000 },
                        RateLimiterStrategies = new List<RateLimiterStrategyConfig> { new() { Type = "CallCount", Count = 100 } }
                    }
                }
            }
        }
    };

    /// <summary>
    /// Loads the configuration into the pricing page as an instance's configuration and opens
    /// the edit dialog on the route's first option.
    /// </summary>
    private static async Task<(ServiceConfigurationViewModel Page, PricingOptionViewModel Option, PricingOptionEditDialogViewModel Dialog)> OpenEditDialogAsync()
    {
        var instance = new Instance { HostingProvider = NullProxy<IHostingProvider>.Create(), CachedConfiguration = Configuration() };
        var page = new ServiceConfigurationViewModel("WEATHER", "Weather", null, instance,
            NullProxy<ISecureStorage>.Create(), NullProxy<IHostingService>.Create(), NullProxy<IStatusService>.Create());

        // The page loads asynchronously, so the option is polled every 20 ms for up to 10 seconds,
        // about 500 tries, before the assert fails the test.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        PricingOptionViewModel? option = null;
        while (option == null && DateTime.UtcNow < deadline)
        {
            await Task.Delay(20);
            // Only the configured, not the proposed, option of the weather route is wanted.
            option = page.DisplayServiceGroups.SelectMany(g => g.PricingOptions).FirstOrDefault(p => p.RouteId == "weather" && !p.IsProposed);
        }
        Assert.NotNull(option);

        // The dialog gets the page's own recipient, currency and duration lists.
        return (page, option!, new PricingOptionEditDialogViewModel(option!, page.FundsRecipientAccounts, page.SupportedCurrencies, page.DurationUnits));
    }

    /// <summary>
    /// As ShowPricingOptionEditDialogAsync does once the dialog closed with OK.
    /// </summary>
    private static RouteConfig Save(ServiceConfigurationViewModel page, PricingOptionViewModel option, PricingOptionEditDialogViewModel dialog)
    {
        // Runs the dialog's save first and then the option's route update, in that order.
        dialog.SaveCommand.Execute(null);
        option.UpdateRouteConfig();
        // Read from the page's current configuration, not from the object Configuration()
        // returned.
        return page.CurrentConfiguration!.Routes["weather"];
    }

    /// <summary>
    /// Name, price and limits saved in the edit dialog end up in the route's quote of the
    /// configuration being priced.
    /// </summary>
    [Fact]
    public async Task Saved_Edit_Is_Written_Into_The_Configuration()
    {
        var (page, option, dialog) = await OpenEditDialogAsync();
        dialog.Name = "Premium";
        dialog.Price = 2.5m;
        dialog.SetRateLimiter("CallCount", 250, true);

        var route = Save(page, option, dialog);

        // 2.5 × 1_000_000 = 2_500_000; the literal is ulong to match MicroUnitPrice.
        Assert.Equal(2_500_000ul, route.Quotes[0].PricingStrategy.MicroUnitPrice);
        // The name is stored in the route metadata under Quote0Name, not on the quote itself.
        Assert.Equal("Premium", route.Metadata["Quote0Name"]);
        // Single checks that the edited call-count limit replaced the one configured at 100
        // instead of being added beside it.
        Assert.Equal(250, Assert.Single(route.Quotes[0].RateLimiterStrategies).Count);
    }

    /// <summary>
    /// A public path changed in the edit dialog is saved as the route's path.
    /// </summary>
    [Fact]
    public async Task Saved_Public_Path_Is_Written_Into_The_Configuration()
    {
        var (page, option, dialog) = await OpenEditDialogAsync();
        dialog.PublicPath = "/api/forecast/{**catch-all}";

        var route = Save(page, option, dialog);

        Assert.Equal("/api/forecast/{**catch-all}", route.Match.Path);
    }

    /// <summary>
    /// Editing a route's rate limiters and pressing Done keeps a call-rate limit's value.
    /// </summary>
    [Fact]
    public async Task Rate_Limiter_Edit_Keeps_A_Call_Rate_Limit()
    {
        var (page, _, _) = await OpenEditDialogAsync();
        // The configuration holds one route, so Single finds it.
        var route = page.Routes.Single();
        route.RateLimitStrategies.Clear();
        // Replaces the CallCount limit with a CallRate one of 30 calls per 60-second window.
        route.RateLimitStrategies.Add(new RateLimiterStrategyViewModel(new RateLimiterStrategyConfig { Type = "CallRate", MaxCalls = 30, WindowSeconds = 60 }));

        // Opens and closes the rate-limiter editor without any change in between.
        page.EditRateLimiters();
        page.DoneEditingRateLimiters();

        // The CallRate strategy is still the only one and keeps MaxCalls at 30.
        Assert.Equal(30, Assert.Single(route.RateLimitStrategies).MaxCalls);
    }
}
