/*
 * Wraps the billing plugin for subscriptions: each public method connects to the store, does one
 * task and disconnects in finally whatever happened, returning display text from AppResources (or
 * a tuple of labels) rather than throwing. Every purchase found or made passes through SaveAsync,
 * which records its product id in Storage, sends the purchase to AzureService and hands that
 * call's result to Storage.SetIsRestored.
 */
using Plugin.InAppBilling;
using TellaTra.Maui.Data;

namespace TellaTra.Maui.Services;

public class IABManager : IAB
{
    /// <summary>
    /// Store ids asked for in GetSubscriptionInfoAsync, whose three labels come back in this order.
    /// </summary>
    static readonly string[] SubscriptionIds = { "com.solviren.tellatra1m", "com.solviren.tellatra3m", "com.solviren.tellatra12m" };
    readonly AzureService _azureService;

    public IABManager(AzureService azureService)
    {
        _azureService = azureService;
    }

    public async Task<string> RestoreAllPurchasesAsync()
    {
        var billing = CrossInAppBilling.Current;
        try
        {
            if (!await billing.ConnectAsync())
                return AppResources.PurchasesNOTRestoredLabel;

            var purchases = (await billing.GetPurchasesAsync(ItemType.Subscription))?.ToList();
            // A null list and an empty list both count as nothing to restore.
            if (purchases == null || !purchases.Any())
                return AppResources.PurchasesNOTRestoredLabel;

            // Saved one after another, so Storage.SKUId ends with the last purchase's product id;
            // a failure partway jumps to a catch and the remaining purchases are skipped.
            foreach (var purchase in purchases)
                await SaveAsync(purchase);
            return AppResources.PurchasesRestoredLabel;
        }
        catch (InAppBillingPurchaseException e)
        {
            return GetMessage(e.PurchaseError);
        }
        catch
        {
            return AppResources.PurchasesNOTRestoredLabel;
        }
        finally
        {
            await billing.DisconnectAsync();
        }
    }

    public async Task<(bool, string, string, string)> GetSubscriptionInfoAsync()
    {
        var billing = CrossInAppBilling.Current;
        try
        {
            if (!await billing.ConnectAsync())
                return (false, "", "", "");

            var products = (await billing.GetProductInfoAsync(ItemType.Subscription, SubscriptionIds)).ToList();
            // The first product with that id is shown as "Name - Price", e.g. "Monthly - $1.99";
            // the label is empty when the store did not return that product.
            string Label(string id) => products.Where(d => d.ProductId == id).Select(d => $"{d.Name} - {d.LocalizedPrice}").FirstOrDefault() ?? "";
            return (products.Any(), Label(SubscriptionIds[0]), Label(SubscriptionIds[1]), Label(SubscriptionIds[2]));
        }
        catch
        {
            return (false, "", "", "");
        }
        finally
        {
            await billing.DisconnectAsync();
        }
    }

    public async Task<string> MakeSubsPurchase(string productId)
    {
        var billing = CrossInAppBilling.Current;
        try
        {
            if (!await billing.ConnectAsync())
                return AppResources.BillingUnvailableLabel;

            var purchase = await billing.PurchaseAsync(productId, ItemType.Subscription);
            if (purchase == null)
                return AppResources.GeneralErrorLabel;

            await SaveAsync(purchase);
            return AppResources.SuccessPurchaseLabel;
        }
        catch (InAppBillingPurchaseException e)
        {
            return GetMessage(e.PurchaseError);
        }
        catch
        {
            return AppResources.GeneralErrorLabel;
        }
        finally
        {
            await billing.DisconnectAsync();
        }
    }

    async Task SaveAsync(InAppBillingPurchase purchase)
    {
        Storage.SKUId = purchase.ProductId;
        await Storage.SetIsRestored(await _azureService.UpdateSubscriptionsAsync(purchase));
    }

    /// <summary>
    /// UserCancelled maps to an empty string, and any error not listed here maps to the general
    /// error text.
    /// </summary>
    static string GetMessage(PurchaseError error) => error switch
    {
        PurchaseError.BillingUnavailable => AppResources.BillingUnvailableLabel,
        PurchaseError.PaymentInvalid => AppResources.PaymentInvalidLabel,
        PurchaseError.PaymentNotAllowed => AppResources.PaymentNotAllowedLabel,
        PurchaseError.AppStoreUnavailable => AppResources.PlayStoreUnavailableLabel,
        PurchaseError.UserCancelled => "",
        _ => AppResources.GeneralErrorLabel
    };
}
