/*
 * Lists saved search parameter sets in one of two modes chosen by the Mode query value:
 * notification criteria or local filters. LoadData reads the matching stored list into FilterList.
 * Tapping an item edits it in criteria mode or opens search results in filter mode. Add, edit and
 * delete either go to the Filter page or update storage and then reload; _isLongPress stops the
 * tap path while the long-press action sheet clears the selection.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using TellaTra.Maui.Controls;
using TellaTra.Maui.Models;
using Microsoft.Maui.Controls;
using System.Linq;
using TellaTra.Maui.Utils;
using TellaTra.Maui.Data;

namespace TellaTra.Maui.ViewModels
{
    /// <summary>
    /// Shell sets Mode from the query parameter of the same name, and that value fixes the mode,
    /// the empty-list text and the title.
    /// </summary>
    [QueryProperty(nameof(Mode), nameof(Mode))]
    public class FiltersViewModel : BaseViewModel
    {
        string _title = string.Empty;
        private bool _isLongPress;
        private readonly AzureService _azureService;
        FontImageSource _addIcon;
        string _noFilters;
        SearchParams _selectedItem;

        public FiltersViewModel(AzureService azureService)
        {
            _azureService = azureService;
            FilterList = new ObservableCollectionFast<SearchParams>();
            IsBusy = false;

            // Only Android gets a font glyph icon; other platforms get null.
            AddIcon = DeviceInfo.Platform == DevicePlatform.Android ?  new FontImageSource
	        {
		        Glyph = "\U000F0415",
		        FontFamily = "M"
            } : null;

            AddCommand = new Command(OnAddCommand);
            DeleteCommand = new Command<SearchParams>(OnDeleteCommand);
            EditCommand = new Command<SearchParams>(OnEditCommand);
            MoreCommand = new Command(OnMoreCommand);
        }

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public Command MoreCommand { get; set; }
        public Command AddCommand { get; set; }

        public Command<SearchParams> DeleteCommand { get; set; }

        public Command<SearchParams> EditCommand { get; set; }

        public FontImageSource AddIcon
        {
            get => _addIcon;
            set => SetProperty(ref _addIcon, value);
        }

        public ObservableCollectionFast<SearchParams> FilterList { get; set; }

        public string NoFilters
        {
            get => _noFilters;
            set => SetProperty(ref _noFilters, value);
        }

        public SearchParams SelectedItem
        {
            get => _selectedItem;
            // Every set, including the resets to null below, runs OnItemSelected, which returns at
            // once for null.
            set
            {
                SetProperty(ref _selectedItem, value);
                OnItemSelected(value);
            }
        }

        async void OnItemSelected(SearchParams searchParams)
        {
            // Also ignored are a set whose fields are all empty and any selection made while the
            // long-press sheet is open.
            if (searchParams == null || CheckNullValues(searchParams) == null || _isLongPress) return;

            // Clearing the selection lets the same row be tapped again; the nested call returns
            // early on null.
            SelectedItem = null;

            if (JobListMode == JobListMode.Criteria)
            {
                OnEditCommand(searchParams);
            }
            else
            {
                // Navigate to Results Page
                await Shell.Current.GoToAsync($"SearchResults?Params={SerializeObject(searchParams)}&Mode={(int)JobListMode.Filter}");
            }
        }

        /// <summary>
        /// Returns null only when name and title are empty, each of the five list fields is null or
        /// empty, and DutyStation is null. Any single filled field returns the set unchanged.
        /// </summary>
        private SearchParams? CheckNullValues(SearchParams searchparams)
        {
            if (string.IsNullOrEmpty(searchparams.Name) && string.IsNullOrEmpty(searchparams.Title))
            {
                if (searchparams.OrganizationType == null || !searchparams.OrganizationType.Any())
                {
                    if (searchparams.Organization == null || !searchparams.Organization.Any())
                    {
                        if (searchparams.JobFamily == null || !searchparams.JobFamily.Any())
                        {
                            if (searchparams.RecruitmentType == null || !searchparams.RecruitmentType.Any())
                            {
                                if (searchparams.JobLevel == null || !searchparams.JobLevel.Any())
                                {
                                    if (searchparams.DutyStation == null)
                                    {
                                        return null;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return searchparams;
        }

        async void OnAddCommand()
        {
            // Filter ids start at 1 or go one above the largest stored id, so stored ids 2 and 7
            // give 8; criteria get id 0. New filters open the Filter page in FilterNew mode, while
            // criteria stay in Criteria mode.
            long searchId = 1;

            switch (JobListMode)
            {
                case JobListMode.Criteria:
                    {
                        SearchParams sp = new() { ID = 0, Name = "" };

                        // Navigate to Filter Page
                        await Shell.Current.GoToAsync($"Filter?Params={SerializeObject(sp)}&Mode={(int)JobListMode.Criteria}");
                    } break;

                case JobListMode.Filter:
                    {
                        if (Storage.FilterCriteria != null && Storage.FilterCriteria.Any())
                        {
                            searchId = Storage.FilterCriteria.Max(d => d.ID) + 1;
                        }

                        SearchParams sp = new() { ID = searchId, Name = "" };

                        // Navigate to Filter Page
                        await Shell.Current.GoToAsync($"Filter?Params={SerializeObject(sp)}&Mode={(int)JobListMode.FilterNew}");
                    } break;
            }
        }

        async void OnDeleteCommand(SearchParams searchParams)
        {
            // The dialog title and question reuse the list's page title, as "Delete" plus that
            // title plus "?".
            string msg = JobListMode == JobListMode.Filter ? AppResources.FilterPageTitle : AppResources.NotificationCriteriaPageTitle;
            bool answer = await DisplayConfirm(msg, AppResources.DeleteLabel + " " + msg + "?", AppResources.OKLabel, AppResources.CancelLabel);

            if (!answer) return;

            switch (JobListMode)
            {
                case JobListMode.Criteria:
                    {
                        // Criteria removal goes through the service call with the true flag; local
                        // Storage is not touched here.
                        await _azureService.SetCriteriaAsync(searchParams, true);

                    }
                    break;

                case JobListMode.Filter:
                    {
                        var filters = Storage.FilterCriteria;
                        // Filters are removed by ID from the stored list, and the list is assigned
                        // back to Storage.
                        filters?.RemoveAll(d => searchParams != null && d.ID == searchParams.ID);
                        Storage.FilterCriteria = filters;
                    } break;
            }

            // The reload runs after either branch so the list reflects the change; other modes
            // only reload.
            await LoadData();
        }

        /// <summary>
        /// Editing a filter opens the Filter page as FilterNew, the same mode used for adding,
        /// while criteria stay in Criteria mode.
        /// </summary>
        async void OnEditCommand(SearchParams searchParams)
        {
            switch (JobListMode)
            {
                case JobListMode.Criteria:
                    {
                        // Navigate to Filter Page
                        await Shell.Current.GoToAsync($"Filter?Params={SerializeObject(searchParams)}&Mode={(int)JobListMode.Criteria}");
                    } break;

                case JobListMode.Filter:
                    {
                        await Shell.Current.GoToAsync($"Filter?Params={SerializeObject(searchParams)}&Mode={(int)JobListMode.FilterNew}");
                    } break;
            }
        }

        public async void OnMoreCommand()
        {
            // The flag is set before the sheet opens so that clearing SelectedItem below does not
            // trigger tap navigation; the selected item is captured before it is cleared.
            _isLongPress = true;
            string answer = await DisplayActionSheet(AppResources.MoreLabel, AppResources.CancelLabel, "", AppResources.EditLabel, AppResources.DeleteLabel);
            SearchParams searchParams = SelectedItem;
            SelectedItem = null;
            _isLongPress = false;

            // A null answer does nothing, and any answer other than Edit or Delete, such as
            // Cancel, falls through with no action.
            if (answer == null) return;

            if (answer.Equals(AppResources.DeleteLabel))
            {
                OnDeleteCommand(searchParams);
            }
            else if (answer.Equals(AppResources.EditLabel))
            {
                OnEditCommand(searchParams);
            }
        }

        async Task LoadData()
        {
            try
            {
                IsBusy = true;

                List<SearchParams> sp = null;

                // Only Criteria and Filter have a source list; other modes leave sp null and
                // FilterList unchanged.
                switch (JobListMode)
                {
                    case JobListMode.Criteria:
                        sp = Storage.Criteria;
                        break;

                    case JobListMode.Filter:
                        sp = Storage.FilterCriteria;
                        break;
                }

                // A null stored list keeps the current contents instead of clearing them.
                if (sp != null)
                {
                    FilterList.Clear();
                    FilterList.Reset(sp);
                }

                IsBusy = false;
            }
            catch
            {
                // Any exception shows the network toast; IsBusy is reset in the finally block.
                await ShowToastAsync(AppResources.NetworkMessage);
            }
            finally
            {
                IsBusy = false;
            }
        }

        public async void OnAppearing()
        {
            await LoadData();

            // The selection is cleared after loading so the page starts with none; setting it to
            // null returns early in OnItemSelected.
            SelectedItem = null;
        }

        public string Mode
        {
            set
            {
                if (string.IsNullOrEmpty(value)) return;
                // The value is URL-unescaped and parsed by Enum.Parse, which accepts a member name
                // or its integer text, such as the int values other pages pass. An unknown value
                // throws.
                JobListMode = (JobListMode)Enum.Parse(typeof(JobListMode), Uri.UnescapeDataString(value));
                // Any mode other than Filter gets the criteria text and title.
                NoFilters = JobListMode == JobListMode.Filter ? AppResources.NoFilters : AppResources.NotificationCriteriaMsg2;
                Title = JobListMode == JobListMode.Filter ? AppResources.FilterPageTitle : AppResources.NotificationCriteriaPageTitle;
            }
        }

        JobListMode JobListMode { get; set; }
    }
}
