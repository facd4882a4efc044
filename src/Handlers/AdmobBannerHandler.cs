/*
 * Renders an AdMob banner for an AdmobBanner control on Android, with one AdView per handler
 * loading an adaptive-size ad. Load attempts come from connecting the handler, from Storage's
 * show-ad event and from display changes. Each one goes through ValidateAds onto the main thread
 * and then into CreateBannerAdControl. The control's IsLoading and IsAdLoaded flags are the shared
 * state that blocks duplicate requests. The ad listener updates those flags, the control's
 * visibility and its height when a load succeeds or fails.
 */
using System;
using Android.Gms.Ads;
using Firebase.Crashlytics;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Handlers;
using TellaTra.Maui.Controls;
using TellaTra.Maui.Data;
using Java.Lang;

namespace TellaTra.Maui.Handlers;

public class AdmobBannerHandler : ViewHandler<AdmobBanner, AdView>
{
    /// <summary>
    /// The single AdView for this handler; once it is set, CreatePlatformView returns it again
    /// instead of building another.
    /// </summary>
    private AdView _adView;

    const string AndroidAdMobBannerId = "ca-app-pub-0000000000000000/0000000000";
    /// <summary>
    /// These subscriptions last until DisconnectHandler removes them, and until then each show-ad
    /// or display change triggers ValidateAds.
    /// </summary>
    public AdmobBannerHandler() : base(PropertyMapper, CommandMapper)
    {
        Storage.OnShowAdChanged += OnStorageOnOnShowAdChanged;
        DeviceDisplay.MainDisplayInfoChanged += OnDeviceDisplayOnMainDisplayInfoChanged;
    }

    public override void SetVirtualView(IView view)
    {
        base.SetVirtualView(view);
    }

    public static IPropertyMapper<AdmobBanner, AdmobBannerHandler> PropertyMapper = new PropertyMapper<AdmobBanner, AdmobBannerHandler>(ViewHandler.ViewMapper)
    {
        
    };

    public static CommandMapper<AdmobBanner, AdmobBannerHandler> CommandMapper = new(ViewHandler.ViewCommandMapper)
    {
        
    };

    protected override AdView CreatePlatformView()
    {
        if (_adView != null)
            return _adView;

        _adView = new AdView(Context)
        {
            AdUnitId = AndroidAdMobBannerId
        };

        CreateBannerAdControl(_adView);
        return _adView;
    }

    /// <summary>
    /// Queues CreateBannerAdControl on the main thread instead of running it inline, so the AdView
    /// and the control's properties are touched on the UI thread whichever thread the trigger came
    /// from.
    /// </summary>
    void ValidateAds()
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            CreateBannerAdControl(_adView);
        });
    }

    private void CreateBannerAdControl(AdView adView)
    {
        try
        {
            if (VirtualView == null)
                return;


            // When Storage turns ads off, the banner is hidden and both flags are cleared, so that
            // a later change back can start a fresh load; this reset runs only while the control
            // is visible.
            if (!Storage.ShouldShowAds)
            {
                if (VirtualView.IsVisible)
                {
                    VirtualView.IsLoading = VirtualView.IsAdLoaded = VirtualView.IsVisible = false;
                }

                return;
            }

            // Repeated triggers, such as several display-change events in a row, stop here once a
            // request is in flight or an ad is shown.
            if (VirtualView.IsAdLoaded || VirtualView.IsLoading)
            {
                return;
            }

            // Set before the request is sent, so that triggers arriving before the listener fires
            // are turned away by the check above.
            VirtualView.IsLoading = true;
            _adView ??= new AdView(Context)
            {
                AdUnitId = AndroidAdMobBannerId
            };

            adView.AdListener = new AdmobAdListener()
            {
                AdLoadedAction = () =>
                {
                    if (VirtualView != null && adView != null)
                    {
                        VirtualView.IsLoading = false;
                        VirtualView.IsAdLoaded = true;
                        if (!VirtualView.IsVisible)
                        {
                            VirtualView.IsVisible = true;
                        }

                        // The loaded ad's own height becomes the control's HeightRequest, so the
                        // layout matches the banner.
                        var height = adView.AdSize.Height;

                        if (height < 50)
                        {
                            // This is a fall back, rarely will this be used because 50 is the Min Height that an Admob banner can be.
                            height = 50;
                        }

                        VirtualView.HeightRequest = height;
                    }
                },
                AdFailedToLoadAction = p0 =>
                {
                    // On failure both flags are cleared and the control is hidden, so the next
                    // trigger that passes the checks above can request again.
                    if (VirtualView == null)
                        return;
                    VirtualView.IsLoading = false;
                    VirtualView.IsAdLoaded = false;
                    adView = null;
                    VirtualView.IsVisible = false;
                }
            };
            AdSize adSize = GetAdSize();

            if (adSize != null)
            {
                // An AdSize is assigned only when the view has none yet, so later calls keep the
                // first size even after the display changes.
                adView.AdSize ??= adSize;

                var adRequest = new AdRequest.Builder().Build();
                adView.LoadAd(adRequest);
            }
        }
        catch (System.Exception e)
        {
            // Exceptions are converted to a Java Throwable and reported to Crashlytics instead of
            // propagating to the caller, which on the ValidateAds path is a main-thread callback.
            FirebaseCrashlytics.Instance.RecordException(Java.Lang.Throwable.FromException(e));
        }
    }

    private AdSize GetAdSize()
    {
        // Dividing display width by density gives the width in density-independent units that the
        // adaptive size calls take, truncated to an int; for example, 1080 at density 2.75 gives
        // 392.
        var currentWidthPixels = (int)(DeviceDisplay.Current.MainDisplayInfo.Width / DeviceDisplay.Current.MainDisplayInfo.Density);


        // Inline banners use the inline adaptive size, and every other BannerType gets the
        // anchored adaptive size.
        if (VirtualView.Type == BannerType.Inline)
            return AdSize.GetCurrentOrientationInlineAdaptiveBannerAdSize(Platform.AppContext,
                currentWidthPixels);

        return AdSize.GetCurrentOrientationAnchoredAdaptiveBannerAdSize(Platform.AppContext,
            currentWidthPixels);
    }

    protected override void ConnectHandler(AdView platformView)
    {
        base.ConnectHandler(platformView);

        // Starts a load only if none is running or finished, for example when the handler first
        // connects.
        if (!VirtualView.IsAdLoaded && !VirtualView.IsLoading)
        {
            ValidateAds();
        }
    }

    /// <summary>
    /// Removes the subscriptions made in the constructor, so this handler stops reacting to show-ad
    /// and display events once disconnected.
    /// </summary>
    protected override void DisconnectHandler(AdView platformView)
    {
        Storage.OnShowAdChanged -= OnStorageOnOnShowAdChanged;
        DeviceDisplay.MainDisplayInfoChanged -= OnDeviceDisplayOnMainDisplayInfoChanged;
        base.DisconnectHandler(platformView);
    }

    private void OnStorageOnOnShowAdChanged(object o, EventArgs args)
    {
        ValidateAds();
    }

    private void OnDeviceDisplayOnMainDisplayInfoChanged(object o, DisplayInfoChangedEventArgs args)
    {
        ValidateAds();
    }
}

/// <summary>
/// Adapts the SDK's AdListener callbacks to settable delegates, and any delegate left null is
/// skipped.
/// </summary>
public class AdmobAdListener : AdListener
{
    public Action AdLoadedAction { get; set; }
    public Action<LoadAdError> AdFailedToLoadAction { get; set; }
    public Action AdOpenedAction { get; set; }
    public Action AdClosedAction { get; set; }

    public override void OnAdLoaded()
    {
        AdLoadedAction?.Invoke();
    }

    public override void OnAdFailedToLoad(LoadAdError p0)
    {
        base.OnAdFailedToLoad(p0);
        AdFailedToLoadAction?.Invoke(p0);
    }

    public override void OnAdOpened()
    {
        base.OnAdOpened();
        AdOpenedAction?.Invoke();
    }

    public override void OnAdClosed()
    {
        base.OnAdClosed();
        AdClosedAction?.Invoke();
    }
}
