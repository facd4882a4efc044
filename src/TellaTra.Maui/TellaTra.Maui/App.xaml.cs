using System.Linq;
using OneSignalSDK.DotNet;
using OneSignalSDK.DotNet.Core;
using TellaTra.Maui.Data;
using TellaTra.Maui.Services;
using TellaTra.Maui.Views;

namespace TellaTra.Maui
{
    public partial class App : Application
    {
        private readonly AzureService _azureService;
        private readonly IAB _iab;
        private readonly IDeviceManager _deviceManager;

        string _clickedNotificationId = "";

        public App(AzureService azureService, IAB iab, IDeviceManager deviceManager)
        {
            _azureService = azureService;
            _iab = iab;
            _deviceManager = deviceManager;

            InitializeComponent();
            RegisterRoutes();
            MainPage = new AppShell(azureService, iab);

            OneSignal.Default.Initialize("YOUR_ONESIGNAL_APP_ID");
            OneSignal.Default.NotificationOpened += OnNotificationOpenedAsync;
        }

        void RegisterRoutes()
        {
            // Register routes for Shell navigation
            Routing.RegisterRoute(nameof(AndroidJobDetails), typeof(AndroidJobDetails));
            Routing.RegisterRoute(nameof(IOSJobDetails), typeof(IOSJobDetails));
            Routing.RegisterRoute(nameof(MultiSelect), typeof(MultiSelect));
            Routing.RegisterRoute(nameof(AutoComplete), typeof(AutoComplete));
            Routing.RegisterRoute(nameof(SearchResults), typeof(SearchResults));
            Routing.RegisterRoute(nameof(NotificationGroupList), typeof(NotificationGroupList));
            Routing.RegisterRoute(nameof(Notifications), typeof(Notifications));
            Routing.RegisterRoute(nameof(NewJobsList), typeof(NewJobsList));
            Routing.RegisterRoute(nameof(SavedJobsList), typeof(SavedJobsList));
            Routing.RegisterRoute(nameof(Filters), typeof(Filters));
            Routing.RegisterRoute(nameof(Filter), typeof(Filter));
        }

        async Task OnNotificationOpened()
        {
            if (!string.IsNullOrEmpty(_clickedNotificationId))
            {
                await Shell.Current.GoToAsync($"{nameof(NewJobsList)}?{nameof(ViewModels.JobsViewModel.NotificationId)}={_clickedNotificationId}&{nameof(ViewModels.JobsViewModel.Mode)}={(int)Utils.JobListMode.Notification}");
                _clickedNotificationId = "";
            }
        }

        protected override Window CreateWindow(IActivationState activationState)
        {
            Window window = base.CreateWindow(activationState);

            window.Activated += async (s, e) =>
            {
                await OnNotificationOpened();
            };

            return window;
        }

        protected override async void OnStart()
        {
            base.OnStart();
            await Task.Run(async () =>
            {
                await SynchronizeData();
            });
        }

        private async void OnNotificationOpenedAsync(NotificationOpenedResult result)
        {
            if (result?.notification?.additionalData?.TryGetValue("id", out var id) ?? false)
            {
                _clickedNotificationId = id.ToString();

                var notification = (await _azureService.GetNotificationsAsync()).FirstOrDefault(d => d.ID == Convert.ToInt64(_clickedNotificationId));
                if (notification == null)
                {
                    await _azureService.GetNotificationsAsync(true);
                }

                await OnNotificationOpened();
            }
        }

        async Task SynchronizeData()
        {
            await _azureService.UpdateServerDetailsAsync();
            await _azureService.GetSubscriptionsAsync();
            await _iab.RestoreAllPurchasesAsync();
            InitAds();

            Storage.OnShowAdChanged += (object o, EventArgs args) => InitAds();

            await _azureService.CheckUpdatesAsync();
            await _azureService.GetCriteriaAsync();
            await _azureService.GetOrganizationTypesAsync();
            await _azureService.GetOrganizationsAsync();
            await _azureService.GetJobFamiliesAsync();
            await _azureService.GetJobLevelsAsync();
            await _azureService.GetDutyStationsAsync();
            await _azureService.GetNotificationsAsync(true);
        }

        void InitAds()
        {
            if (Storage.ShowAds)
            {
#if ANDROID || IOS
                _deviceManager.InitAds();
#endif
            }
        }
    }
}
