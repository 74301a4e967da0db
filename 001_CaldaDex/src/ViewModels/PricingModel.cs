/*
 * Enumerates pricing models; All comes first, so it is the default value of an unset field.
 */
namespace CaldaDex.ViewModels
{
    public enum PricingModel
    {
        All,
        Free,
        PayPerUse,
        Monthly,
        Annual
    }
} 
