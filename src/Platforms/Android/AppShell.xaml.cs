/*
 * Keeps a subscription entry in the app's flyout in step with stored ad and purchase state, and
 * routes taps on flyout menu items. The constructor sets the entry's text and icon once, then
 * recomputes them on the main thread each time Data.Storage raises OnShowAdChanged. Taps are
 * matched by the item's displayed text against AppResources strings, so the subscription entry's
 * current label decides which branch a tap reaches. The bound properties raise change
 * notifications through SetProperty.
 */
using System.Runtime.CompilerServices;
using TellaTra.Maui.Models;
using TellaTra.Maui.Services;
using TellaTra.Maui.ViewModels;

namespace TellaTra.Maui;

public partial class AppShell : Shell
{
    readonly IAB _iab;
    readonly Data.AzureService _azureService;
    string _subscriptionText;
    FontImageSource _subscriptionImage;

    public AppShell(Data.AzureService azureService, IAB iab)
    {
        try
        {
            _azureService = azureService;
            _iab = iab;
            InitializeComponent();
            // The shell is its own binding context, so its XAML can bind to SubscriptionText and
            // SubscriptionImage.
            BindingContext = this;
            UpdateSubText();
            Data.Storage.OnShowAdChanged += (o, args) =>
            {
                // The update is run on the main thread because it changes properties that are
                // bound to UI.
                MainThread.BeginInvokeOnMainThread(UpdateSubText);
            };
        }
        catch (Exception e)
        {
            // The error is logged and then rethrown, so construction still fails.
            System.Console.WriteLine(e);
            throw;
        }
    }

    public string SubscriptionText
    {
        get => _subscriptionText;
        set => SetProperty(ref _subscriptionText, value);
    }

    public FontImageSource SubscriptionImage
    {
        get => _subscriptionImage;
        set => SetProperty(ref _subscriptionImage, value);
    }

    /// <summary>
    /// Counts as subscribed only when a SKU id is stored and ads are turned off; an empty SKU id or
    /// ShouldShowAds being true both give false.
    /// </summary>
    static bool HasSub => !String.IsNullOrEmpty(Data.Storage.SKUId) && !Data.Storage.ShouldShowAds;

    void UpdateSubText()
    {
        // This label is also the key that OnMenuItemClicked compares against to choose between
        // purchasing and managing.
        SubscriptionText = HasSub ? AppResources.ManageSubs : AppResources.RemoveAdsLabel;
        SubscriptionImage = !HasSub
                                ? new()
                                {
                                    Glyph = "\uDB83\uDC87",
                                    FontFamily = "M",
                                }
                                : new()
                                {
                                    Glyph = "\uDB83\uDD40",
                                    FontFamily = "M",
                                };

        // A new FontImageSource is built on every update, so the theme colour has to be applied
        // again each time: black in the light theme and white in the dark theme.
        SubscriptionImage.SetAppThemeColor(FontImageSource.ColorProperty, Colors.Black, Colors.White);
    }

    async void OnMenuItemClicked(object sender, EventArgs e)
    {
        // The flyout is closed first, so it is not left open over the page that is opened next.
        Shell.Current.FlyoutIsPresented = false;
        var menuItem = (MenuItem)sender;

        if (menuItem.Text == AppResources.NotificationPageTitle)
        {
            var notifications =
                Data.Storage.Notifications
                    .Select(d => d.Name)
                    .Distinct()
                    .ToList();

            // With exactly one distinct name, navigation goes straight to that list, passing a
            // Notification as URL-encoded JSON in the query; zero or several names open the group
            // list instead.
            if (notifications.Any() && notifications.Count == 1)
            {
                var notification = System.Web.HttpUtility.UrlEncode(System.Text.Json.JsonSerializer.Serialize(new Notification { Name = notifications.First() }));
                await Shell.Current.GoToAsync(
                    $"Notifications?{nameof(NotificationsViewModel.Criterion)}={notification}");
            }
            else
            {
                await Shell.Current.GoToAsync(
                                            "NotificationGroupList");
            }
        }
        else if (menuItem.Text == AppResources.NotificationCriteriaPageTitle)
        {
            // Opens the filter page in criteria mode, passing the enum as its integer value.
            await Shell.Current.GoToAsync(
                        $"Filters?&{nameof(FiltersViewModel.Mode)}={(int)Utils.JobListMode.Criteria}");
        }
        else if (menuItem.Text == AppResources.TermsLabel)
        {
            await Browser.OpenAsync("https://www.careerlistings.example/terms.html", BrowserLaunchMode.SystemPreferred);
        }
        else if (menuItem.Text == AppResources.PrivacyLabel)
        {
            await Browser.OpenAsync("https://www.careerlistings.example/privacy.html", BrowserLaunchMode.SystemPreferred);
        }
        else if (menuItem.Text == AppResources.TellafriendLabel)
        {
            await Share.RequestAsync(new ShareTextRequest
            {
                Title = AppResources.ShareLabel,
                Subject = AppResources.AmazingAppMsg,
                Text = AppResources.AmazingAppMsg2 + "\n" + AppResources.AmazingAppMsg3 + "\n",
                Uri = "https://www.careerlistings.example"
            });
        }
        else if (menuItem.Text == AppResources.RemoveAdsLabel)
        {
            // The current page's binding context is cast to BaseViewModel, which carries out the
            // purchase with the shell's IAB instance.
            await ((ViewModels.BaseViewModel)Shell.Current.CurrentPage.BindingContext).PurchaseAsync(_iab);
        }

        else if (menuItem.Text == AppResources.ManageSubs)
        {
            // Opens the store's subscription management page for the current platform.
            await Browser.OpenAsync(DeviceInfo.Platform == DevicePlatform.Android ? "https://play.google.com/store/account/subscriptions?package=solviren.apps.jobs" : "https://apps.apple.com/account/subscriptions", BrowserLaunchMode.SystemPreferred);
        }
    }

    /// <summary>
    /// Returns false and raises no notification when the new value equals the stored one; otherwise
    /// onChanged runs before PropertyChanged is raised.
    /// </summary>
    protected bool SetProperty<T>(ref T backingStore, T value,
        [CallerMemberName] string propertyName = "",
        Action onChanged = null)
    {
        if (EqualityComparer<T>.Default.Equals(backingStore, value))
            return false;

        backingStore = value;
        onChanged?.Invoke();
        OnPropertyChanged(propertyName);

        return true;
    }
}
