// Stand-ins for the app's outside services: OneSignal push (the host raises a notification being
// opened), CommunityToolkit.Maui's Toast (printed), Plugin.LocalNotification (requests kept,
// permission granted), Plugin.StoreReview (requests counted) and Plugin.InAppBilling. The billing
// stand-in answers unpaid: products are listed, nothing is owned and every purchase fails; only a
// test's own call to Own may give it an owned purchase.
using Maui.StandIns;

namespace OneSignalSDK.DotNet.Core
{
    public class OSNotification
    {
        public Dictionary<string, object> additionalData { get; set; } = new();
    }

    public class NotificationOpenedResult
    {
        public OSNotification notification { get; set; }
    }

    public delegate void NotificationOpenedDelegate(NotificationOpenedResult result);
}

namespace OneSignalSDK.DotNet
{
    using OneSignalSDK.DotNet.Core;

    public class OneSignal
    {
        public static OneSignal Default { get; } = new();

        public event NotificationOpenedDelegate NotificationOpened;

        /// <summary>
        /// Ignores the app id and only prints; no push service is started.
        /// </summary>
        public void Initialize(string appId) => Phone.Print("OneSignal started");

        /// <summary>
        /// Answers yes without asking the user.
        /// </summary>
        public Task<bool> PromptForPushNotificationsWithUserResponse() => Task.FromResult(true);

        public void SetExternalUserId(string externalId) => Phone.Print($"OneSignal user {externalId}");

        /// <summary>The host: the user opens a push notification.</summary>
        public void RaiseNotificationOpened(NotificationOpenedResult result) => NotificationOpened?.Invoke(result);
    }
}

namespace CommunityToolkit.Maui.Core
{
    public enum ToastDuration
    {
        Short,
        Long
    }

    public interface IToast
    {
        Task Show(CancellationToken token = default);
    }
}

namespace CommunityToolkit.Maui.Core.Extensions
{
    /// <summary>Stands in for the toolkit's collection extensions, whose namespace the app imports.</summary>
    public static class ObservableCollectionExtensions
    {
    }
}

namespace CommunityToolkit.Maui.Alerts
{
    using CommunityToolkit.Maui.Core;

    public class Toast : IToast
    {
        string _text;

        /// <summary>
        /// Duration and text size are ignored; only the message is kept.
        /// </summary>
        public static IToast Make(string message, ToastDuration duration = ToastDuration.Short, double textSize = 14) =>
            new Toast { _text = message };

        public Task Show(CancellationToken token = default)
        {
            Phone.Print($"Toast: {_text}");
            return Task.CompletedTask;
        }
    }
}

namespace Plugin.LocalNotification
{
    using Plugin.LocalNotification.AndroidOption;

    public class NotificationRequestSchedule
    {
        public DateTime? NotifyTime { get; set; }
    }

    public class NotificationRequest
    {
        public int NotificationId { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public string ReturningData { get; set; }

        public NotificationRequestSchedule Schedule { get; set; } = new();

        public AndroidOptions Android { get; set; } = new();
    }

    public class LocalNotificationCenter
    {
        readonly List<NotificationRequest> _pending = new();

        public static LocalNotificationCenter Current { get; } = new();

        /// <summary>
        /// Reports notifications as enabled without checking, and the permission request below
        /// likewise grants without asking.
        /// </summary>
        public Task<bool> AreNotificationsEnabled() => Task.FromResult(true);

        public Task<bool> RequestNotificationPermission() => Task.FromResult(true);

        /// <summary>
        /// Keeps the request in place of any with the same id and prints it; no notification is
        /// ever shown at its time.
        /// </summary>
        public Task<bool> Show(NotificationRequest request)
        {
            lock (_pending)
            {
                _pending.RemoveAll(d => d.NotificationId == request.NotificationId);
                _pending.Add(request);
            }

            Phone.Print($"Reminder {request.NotificationId} at {request.Schedule.NotifyTime:g}: {request.Description}");
            return Task.FromResult(true);
        }

        public bool Cancel(params int[] notificationIdList)
        {
            lock (_pending)
                return _pending.RemoveAll(d => notificationIdList.Contains(d.NotificationId)) > 0;
        }

        public Task<IList<NotificationRequest>> GetPendingNotificationList()
        {
            lock (_pending)
                return Task.FromResult<IList<NotificationRequest>>(_pending.ToList());
        }
    }
}

namespace Plugin.LocalNotification.AndroidOption
{
    public record AndroidIcon(string ResourceName, string ResourceType);

    public record AndroidColor(int Argb);

    public class AndroidOptions
    {
        public AndroidIcon IconSmallName { get; set; }

        public AndroidColor Color { get; set; }
    }
}

namespace Plugin.StoreReview
{
    public class CrossStoreReview
    {
        public static CrossStoreReview Current { get; } = new();

        public int Requests { get; private set; }

        /// <summary>
        /// Counts and prints the request; testMode is ignored and no review dialog appears.
        /// </summary>
        public Task RequestReview(bool testMode)
        {
            Requests++;
            Phone.Print("Store review requested");
            return Task.CompletedTask;
        }
    }
}

namespace Plugin.InAppBilling
{
    public enum ItemType
    {
        InAppPurchase,
        Subscription
    }

    public enum PurchaseError
    {
        GeneralError,
        BillingUnavailable,
        PaymentInvalid,
        PaymentNotAllowed,
        AppStoreUnavailable,
        UserCancelled
    }

    public class InAppBillingPurchaseException : Exception
    {
        public InAppBillingPurchaseException(PurchaseError error) : base(error.ToString()) => PurchaseError = error;

        public PurchaseError PurchaseError { get; }
    }

    public class InAppBillingProduct
    {
        public string ProductId { get; set; }

        public string Name { get; set; }

        public string LocalizedPrice { get; set; }
    }

    public class InAppBillingPurchase
    {
        public string Id { get; set; }

        public string ProductId { get; set; }

        public string PurchaseToken { get; set; }

        public DateTime TransactionDateUtc { get; set; }
    }

    public class CrossInAppBilling
    {
        readonly List<InAppBillingPurchase> _owned = new();

        public static CrossInAppBilling Current { get; } = new();

        /// <summary>Test only: the store reports this purchase as owned.</summary>
        public void Own(InAppBillingPurchase purchase) => _owned.Add(purchase);

        public Task<bool> ConnectAsync(bool enablePendingPurchases = true) => Task.FromResult(true);

        public Task DisconnectAsync() => Task.CompletedTask;

        /// <summary>
        /// Invents a product for every id, named after its last dotted part, at one fixed price.
        /// </summary>
        public Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds) =>
            Task.FromResult(productIds.Select(id => new InAppBillingProduct
            {
                ProductId = id,
                Name = id[(id.LastIndexOf('.') + 1)..],
                LocalizedPrice = "US$0.99"
            }));

        public Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType) =>
            Task.FromResult<IEnumerable<InAppBillingPurchase>>(_owned.ToList());

        public Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType)
        {
            Phone.Print($"Store: the purchase of {productId} fails");
            // Always fails with BillingUnavailable before any store flow, which IABManager turns
            // into its billing-unavailable text.
            throw new InAppBillingPurchaseException(PurchaseError.BillingUnavailable);
        }
    }
}
