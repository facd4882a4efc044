/*
 * Lists the notifications that share one name, taken from the Criterion notification passed in
 * navigation, and marks a notification read when it is opened. Criterion must be set before
 * OnAppearing, which takes the title from it and loads the matching notifications. Selecting an
 * item marks it read, reloads the list and calls OnNotificationOpened with its ID.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using TellaTra.Maui.Data;
using TellaTra.Maui.Models;
using TellaTra.Maui.Utils;

namespace TellaTra.Maui.ViewModels
{
    [QueryProperty(nameof(Criterion), "Criterion")]
    public class NotificationsViewModel : BaseViewModel
    {
        private readonly AzureService _azureService;

        public NotificationsViewModel(AzureService azureService)
        {
            _azureService = azureService;
            NotificationsList = new ObservableCollection<Notification>();
        }

        private string _title;
        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        private Notification _criterion;
        public string Criterion
        {
            set => _criterion = CustomJsonSerializer.Deserialize<Notification>(Uri.UnescapeDataString(value));
        }

        public ObservableCollection<Notification> NotificationsList { get; set; }

        Notification _selectedItem;
        public Notification SelectedItem
        {
            get => _selectedItem;
            set
            {
                if (SetProperty(ref _selectedItem, value))
                    OnItemSelected(value);
            }
        }

        async void OnItemSelected(Notification notification)
        {
            // Clearing the selection re-enters the setter with null, which returns at the check
            // below.
            SelectedItem = null;
            if (notification == null)
                return;
            // Only an unread notification triggers the store write and the reload; already-read
            // ones go straight to OnNotificationOpened.
            if (!notification.HasBeenRead)
            {
                notification.HasBeenRead = true;
                Storage.Notifications = Storage.Notifications;
                await LoadNotificationsAsync(notification.Name);
            }

            await OnNotificationOpened(notification.ID.ToString());
        }

        private async Task LoadNotificationsAsync(string name)
        {
            try
            {
                IsBusy = true;
                // Filtering uses the exact Name. With no Criterion the name is null, so only
                // notifications with a null Name are kept.
                var items = (await _azureService.GetNotificationsAsync()).Where(d => d != null && d.Name == name).ToList();
                NotificationsList.Clear();
                foreach (var item in items)
                    NotificationsList.Add(item);
                IsBusy = false;
            }
            catch
            {
                await ShowToastAsync(AppResources.NetworkMessage);
            }
            finally
            {
                IsBusy = false;
            }
        }

        public async void OnAppearing()
        {
            // Without a Criterion, the page falls back to the resource title.
            Title = _criterion == null ? AppResources.NotificationPageTitle : _criterion.Name;
            await LoadNotificationsAsync(_criterion?.Name);
        }
    }
}
