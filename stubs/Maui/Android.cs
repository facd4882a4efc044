// Stand-in for the Xamarin Android bindings the app touches: Android.Content.Context,
// Android.Views.View (long click), Android.Runtime.ResourceIdManager, Java.Lang.Throwable, Google
// Mobile Ads (AdMob: an ad request "loads" at once and calls the listener; no ad is fetched) and
// Firebase Crashlytics (records the exception by printing it).
using Maui.StandIns;

namespace Android.Content
{
    public class Context
    {
    }
}

namespace Android.Views
{
    public class View
    {
        public View(Content.Context context) => Context = context;

        public Content.Context Context { get; }

        public event EventHandler<LongClickEventArgs> LongClick;

        public bool PerformLongClick()
        {
            var args = new LongClickEventArgs(true);
            LongClick?.Invoke(this, args);
            return args.Handled;
        }

        public class LongClickEventArgs : EventArgs
        {
            public LongClickEventArgs(bool handled) => Handled = handled;

            public bool Handled { get; set; }
        }
    }
}

namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        public static void UpdateIdValues()
        {
        }
    }
}

namespace Java.Lang
{
    public class Throwable : System.Exception
    {
        Throwable(string message, System.Exception inner) : base(message, inner)
        {
        }

        public static Throwable FromException(System.Exception e) => new(e.Message, e);
    }
}

namespace Firebase.Crashlytics
{
    public class FirebaseCrashlytics
    {
        public static FirebaseCrashlytics Instance { get; } = new();

        public void RecordException(Java.Lang.Throwable throwable) =>
            Phone.Print($"Crashlytics records {throwable.InnerException}");
    }
}

namespace Android.Gms.Ads
{
    public class AdSize
    {
        AdSize(int width, int height) => (Width, Height) = (width, height);

        public int Width { get; }

        public int Height { get; }

        /// <summary>
        /// The context is ignored and the height comes from a fixed formula, e.g. width 360 gives
        /// 360 / 8 = 45, clamped up to 50; AdMob derives it from the device.
        /// </summary>
        public static AdSize GetCurrentOrientationAnchoredAdaptiveBannerAdSize(Content.Context context, int width) =>
            new(width, Math.Clamp(width / 8, 50, 90));

        public static AdSize GetCurrentOrientationInlineAdaptiveBannerAdSize(Content.Context context, int width) =>
            new(width, width * 5 / 6);
    }

    public class LoadAdError
    {
        public int Code { get; init; }
    }

    public class AdRequest
    {
        public class Builder
        {
            public AdRequest Build() => new();
        }
    }

    public abstract class AdListener
    {
        public virtual void OnAdLoaded()
        {
        }

        public virtual void OnAdFailedToLoad(LoadAdError p0)
        {
        }

        public virtual void OnAdOpened()
        {
        }

        public virtual void OnAdClosed()
        {
        }
    }

    public class AdView : Views.View
    {
        public AdView(Content.Context context) : base(context)
        {
        }

        public string AdUnitId { get; set; }

        public AdListener AdListener { get; set; }

        public AdSize AdSize { get; set; }

        /// <summary>Whether AdMob has no ad to give; the host may set it.</summary>
        public static bool NoFill { get; set; }

        /// <summary>
        /// The listener is called at once, on the calling thread, and nothing is fetched; AdMob
        /// loads asynchronously, and 3 is its no-fill code.
        /// </summary>
        public void LoadAd(AdRequest request)
        {
            if (NoFill)
            {
                AdListener?.OnAdFailedToLoad(new LoadAdError { Code = 3 });
                return;
            }

            Phone.Print($"AdMob shows a {AdSize.Width}x{AdSize.Height} ad ({AdUnitId})");
            AdListener?.OnAdLoaded();
        }
    }

    public static class MobileAds
    {
        public static void Initialize(Content.Context context) => Phone.Print("AdMob started");
    }
}
