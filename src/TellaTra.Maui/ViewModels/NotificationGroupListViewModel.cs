/*
 * Shows notifications from AzureService collapsed into one row per notification name, with the
 * newest group first. Selecting a row opens the full list for that group. OnAppearing drives the
 * load, and a selection navigates to the Notifications route with the row serialized as Criterion.
 */
using CommunityToolkit.Maui.Core.Extensions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using TellaTra.Maui.Data;
using TellaTra.Maui.Models;
using TellaTra.Maui.Utils;

namespace TellaTra.Maui.ViewModels
{
    public class NotificationGroupListViewModel : BaseViewModel
    {
        private readonly AzureService _azureService;

        public NotificationGroupListViewModel(AzureService azureService)
        {
            _azureService = azureService;
            NotificationsList = new ObservableCollection<Notification>();
        }

        public ObservableCollection<Notification> NotificationsList { get; set; }


        public async void OnAppearing()
        {
            await LoadNotificationsAsync();
        }

        private async Task LoadNotificationsAsync()
        {
            try
            {
                IsBusy = true;
                var list = await _azureService.GetNotificationsAsync();
                List<Notification> groups = null;
                if (list.Count > 0)
                {
                    // Each group row takes the latest LocalSentDateTime, the message of that
                    // latest notification, and a Badge that counts unread members. For example,
                    // three notifications named A with two unread give one row A with Badge 2.
                    // HasBeenRead is set true on every group row.
                    groups = list
                    .Where(d => d != null)
                    .GroupBy(item => new { item.Name })
                    .Select(grp => new Notification
                    {
                        Name = grp.Key.Name,
                        SentDate = grp.Max(d => d.LocalSentDateTime),
                        Badge = grp.Count(d => d.HasBeenRead == false),
                        GroupMessage = grp.MaxBy(d => d.LocalSentDateTime)?.Message ?? "",
                        HasBeenRead = true
                    })
                    .OrderByDescending(item => item.SentDate)
                    .ToList();
                }
                // After an empty fetch, groups stays null and the list is simply cleared.
                NotificationsList.Clear();
                foreach (Notification item in groups ?? new List<Notification>())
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
            // Resetting SelectedItem re-enters the setter with null, which stops at the null check
            // below and leaves no row selected.
            SelectedItem = null;
            if (notification == null)
                return;
            await Shell.Current.GoToAsync($"Notifications?{nameof(NotificationsViewModel.Criterion)}={SerializeObject(notification)}");

        }
    }
}
