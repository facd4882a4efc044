/*
 * Lets the user pick a city from a list loaded through the injected service, narrowing it by name
 * prefix as the search text changes. OnAppearing fills Items, and each SearchText assignment
 * rebuilds FilteredItems from Items. Choosing an item or pressing OK navigates back one page, with
 * the choice serialized into the query string.
 */
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.Maui.Controls;
using TellaTra.Maui.Models;
using TellaTra.Maui.Data;
using System;

namespace TellaTra.Maui.ViewModels
{
    public class AutoCompleteViewModel : BaseViewModel
    {
        private List<CheckItem> _items;
        private CheckItem _selectedItem;
        private string _searchText;
        private bool _isLoading;
        private readonly AzureService _azureService;
        private ObservableCollection<CheckItem> _filteredItems;

        public AutoCompleteViewModel(AzureService azureService)
        {
            _azureService = azureService;
            // This is assigned before Items exists. It works because FilterItems skips the Items
            // lookup when the text is empty, and FilteredItems is still null at this point.
            SearchText = "";
            Items = new List<CheckItem>();
            FilteredItems = new ObservableCollection<CheckItem>();
            ItemSelectedCommand = new Command<object>(OnItemSelectedCommand);
            OKCommand = new Command(OnOKCommand);
        }

        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        public string SearchText
        {
            get => _searchText;
            set
            {
                SetProperty(ref _searchText, value);
                // Filtering runs after every assignment, even when SetProperty found the value
                // unchanged.
                FilterItems();
            }
        }

        public List<CheckItem> Items
        {
            get => _items;
            set => SetProperty(ref _items, value);
        }

        public ObservableCollection<CheckItem> FilteredItems
        {
            get => _filteredItems;
            set => SetProperty(ref _filteredItems, value);
        }

        public Command<object> ItemSelectedCommand { get; set; }
        public Command OKCommand { get; set; }

        /// <summary>
        /// An argument that is not a CheckItem leaves SelectedItem null, so Goback sends an empty
        /// City.
        /// </summary>
        async void OnItemSelectedCommand(object o)
        {
            SelectedItem = o as CheckItem;
            // This will Go back to prev page
            await Goback();
        }

        private void FilterItems()
        {
            FilteredItems?.Clear();

            // Empty text leaves the list cleared rather than showing every item.
            if (!string.IsNullOrEmpty(_searchText) && FilteredItems != null)
            {
                // Matching is a case-insensitive prefix test that skips null entries; with text
                // "ge", a city named "Geneva" is kept and "Los Angeles" is not.
                var filteredItems = Items.Where(x => x != null && x.Name.StartsWith(_searchText, StringComparison.OrdinalIgnoreCase)).ToList();
                FilteredItems.Clear();
                foreach (var i in filteredItems)
                {
                    FilteredItems.Add(i);
                }
            }
        }

        async void OnOKCommand()
        {
            await Goback();
        }

        /// <summary>
        /// Pops one level with "../" and hands the item to the previous page as URL-encoded JSON in
        /// the City parameter, or an empty City when nothing was chosen.
        /// </summary>
        public async Task Goback()
        {
            var si = SelectedItem;
            if (si == null)
            {
                await Shell.Current.GoToAsync("../?City=&CheckedItems=null");
            }
            else
            {
                await Shell.Current.GoToAsync($"../?City={SerializeObject(si)}&CheckedItems=null");
            }
        }

        public async void OnAppearing()
        {
            await LoadCities();
        }

        async Task LoadCities()
        {
            try
            {
                IsLoading = true;

                var cities = await _azureService.GetDutyStationsAsync();
                // An empty result keeps the previously loaded cities instead of wiping them.
                if (cities.Any())
                {
                    Items.Clear();
                    foreach (var i in cities)
                    {
                        Items.Add(i);
                    }
                }

                IsLoading = false;
            }
            catch
            {
                // Any failure, not only a network one, shows the network toast; the finally block
                // still clears IsLoading.
                await ShowToastAsync(AppResources.NetworkMessage);
            }
            finally
            {
                IsLoading = false;
            }
        }

        public CheckItem SelectedItem
        {
            get => _selectedItem;
            set => SetProperty(ref _selectedItem, value);
        }
    }
}
