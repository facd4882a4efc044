// Stand-in for the phone's APIs in Microsoft.Maui.Essentials (its served build throws for them off a
// device): app and device info (an Android phone unless the host picks iOS), the main thread (runs
// the action), the browser and the share sheet (print what is opened or shared), the display, and
// Preferences / SecureStorage kept in memory.
using System.Collections.Concurrent;
using Maui.StandIns;

namespace Microsoft.Maui.ApplicationModel
{
    public enum AppTheme
    {
        Unspecified,
        Light,
        Dark
    }

    public static class AppInfo
    {
        /// <summary>
        /// Fixed version and build, where MAUI reads both from the installed app package.
        /// </summary>
        public static string VersionString => "1.0";

        public static string BuildString => "1";
    }

    public static class MainThread
    {
        /// <summary>
        /// Runs the action at once on the calling thread; MAUI posts it to the UI thread when
        /// called from another thread.
        /// </summary>
        public static void BeginInvokeOnMainThread(Action action) => action();
    }

    public enum BrowserLaunchMode
    {
        SystemPreferred,
        External
    }

    public static class Browser
    {
        public static Task<bool> OpenAsync(string uri, BrowserLaunchMode launchMode) => OpenAsync(new Uri(uri), launchMode);

        /// <summary>
        /// Ignores the launch mode, opens nothing and always reports success.
        /// </summary>
        public static Task<bool> OpenAsync(Uri uri, BrowserLaunchMode launchMode)
        {
            Phone.Print($"Browser opens {uri}");
            return Task.FromResult(true);
        }
    }

    public static class Platform
    {
        public static Android.Content.Context AppContext { get; } = new();
    }
}

namespace Microsoft.Maui.ApplicationModel.DataTransfer
{
    public class ShareTextRequest
    {
        public string Title { get; set; }

        public string Subject { get; set; }

        public string Text { get; set; }

        public string Uri { get; set; }
    }

    public static class Share
    {
        public static Task RequestAsync(ShareTextRequest request)
        {
            Phone.Print($"Share [{request.Title}] {request.Subject}: {request.Text} {request.Uri}");
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.Maui.Devices
{
    public readonly record struct DevicePlatform(string Name)
    {
        public static DevicePlatform Android { get; } = new("Android");

        public static DevicePlatform iOS { get; } = new("iOS");

        public override string ToString() => Name;
    }

    public static class DeviceInfo
    {
        /// <summary>The phone's platform: Android unless the host picks iOS.</summary>
        public static DevicePlatform Platform { get; set; } = DevicePlatform.Android;

        /// <summary>
        /// Fixed OS version, where MAUI reports the device's own.
        /// </summary>
        public static string VersionString => "14";
    }

    public readonly record struct DisplayInfo(double Width, double Height, double Density);

    public class DisplayInfoChangedEventArgs : EventArgs
    {
        public DisplayInfoChangedEventArgs(DisplayInfo displayInfo) => DisplayInfo = displayInfo;

        public DisplayInfo DisplayInfo { get; }
    }

    public interface IDeviceDisplay
    {
        DisplayInfo MainDisplayInfo { get; }
    }

    public static class DeviceDisplay
    {
        public static IDeviceDisplay Current { get; } = new PhoneDisplay();

#pragma warning disable CS0067 // a phone raises it when it turns; this one doesn't
        public static event EventHandler<DisplayInfoChangedEventArgs> MainDisplayInfoChanged;
#pragma warning restore CS0067

        sealed class PhoneDisplay : IDeviceDisplay
        {
            public DisplayInfo MainDisplayInfo { get; } = new(1080, 2340, 2.75);
        }
    }
}

namespace Microsoft.Maui.Storage
{
    public interface IPreferences
    {
        T Get<T>(string key, T defaultValue);

        void Set<T>(string key, T value);
    }

    public static class Preferences
    {
        public static IPreferences Default { get; } = new MemoryPreferences();

        sealed class MemoryPreferences : IPreferences
        {
            readonly ConcurrentDictionary<string, object> _values = new();

            public T Get<T>(string key, T defaultValue) => _values.TryGetValue(key, out var value) ? (T)value : defaultValue;

            public void Set<T>(string key, T value) => _values[key] = value;
        }
    }

    public static class SecureStorage
    {
        static readonly ConcurrentDictionary<string, string> Values = new();

        public static Task<string> GetAsync(string key) => Task.FromResult(Values.GetValueOrDefault(key));

        public static Task SetAsync(string key, string value)
        {
            Values[key] = value;
            return Task.CompletedTask;
        }
    }
}
