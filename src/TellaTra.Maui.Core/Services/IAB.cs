using System.Threading.Tasks;

namespace TellaTra.Maui.Services;

/// <summary>In-app billing: the ad-free subscription.</summary>
public interface IAB
{
    /// <summary>Restores the store's subscriptions; answers the message to show.</summary>
    Task<string> RestoreAllPurchasesAsync();

    /// <summary>Whether the store answers, and the labels of the 1-, 3- and 12-month options.</summary>
    Task<(bool, string, string, string)> GetSubscriptionInfoAsync();

    /// <summary>Buys a subscription; answers the message to show.</summary>
    Task<string> MakeSubsPurchase(string productId);
}
