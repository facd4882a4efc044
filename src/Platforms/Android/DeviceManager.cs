/*
 * Android side of IDeviceManager: reports exceptions to Firebase Crashlytics, starts the mobile
 * ads SDK and gives the app's asset folder as base URL.
 */
using Android.Gms.Ads;
using Firebase.Crashlytics;
using TellaTra.Maui.Services;

namespace TellaTra.Maui;

public class DeviceManager : IDeviceManager
{
    public string ApplicationId => Guid.NewGuid().ToString();

    public string BaseUrl => "file:///android_asset/";

    public void CloseLastContextMenu()
    {
    }

    public void LogException(Exception e)
    {
        FirebaseCrashlytics.Instance.RecordException(Java.Lang.Throwable.FromException(e));
    }

    public void InitAds()
    {
        MobileAds.Initialize(Platform.AppContext);
    }
}
