/*
 * Backs the search form, which also edits a saved filter or a notification criterion. Shell query
 * parameters arrive through the Params, Mode, CheckedItems and City setters, which unescape them
 * and apply them to the SearchParams being edited, then call Refresh. Refresh recomputes Title and
 * raises a change for every property, so the derived labels update. SelectCommand and
 * LocationCommand open the MultiSelect and AutoComplete routes. SearchCommand copies the entered
 * name and title into the params, then, by mode, sends them to the server as a criterion, stores
 * them among the local filters, or opens SearchResults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TellaTra.Maui.Data;
using TellaTra.Maui.Models;
using TellaTra.Maui.Utils;

namespace TellaTra.Maui.ViewModels
{
    /// <summary>
    /// Shell assigns each of these setters from the query parameter of the same name.
    /// </summary>
    [QueryProperty(nameof(Params), nameof(Params))]
    [QueryProperty(nameof(Mode), nameof(Mode))]
    [QueryProperty(nameof(CheckedItems), nameof(CheckedItems))]
    [QueryProperty(nameof(City), nameof(City))]
    public class SearchViewModel : BaseViewModel
    {
        private readonly AzureService _azureService;
        /// <summary>
        /// Replaced whole by Params and the reset command; changed in place by CheckedItems, City
        /// and the search command.
        /// </summary>
        private SearchParams _searchParams;
        private JobListMode _mode;
        private string _title;
        private string _filterName;
        private string _jobTitle;

        public SearchViewModel(AzureService azureService)
        {
            _azureService = azureService;
            _searchParams = new SearchParams();
            _mode = JobListMode.Search;
            Title = AppResources.SearchPageTitle;
            SearchCommand = new Command(OnSearchCommand);
            ResetCommand = new Command(OnResetCommand);
            SelectCommand = new Command<string>(OnSelectCommand);
            LocationCommand = new Command(OnLocationCommand);
        }

        public Command SearchCommand { get; set; }
        public Command ResetCommand { get; set; }
        public Command<string> SelectCommand { get; set; }
        public Command LocationCommand { get; set; }

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public string FilterName
        {
            get => _filterName;
            set => SetProperty(ref _filterName, value);
        }

        public string JobTitle
        {
            get => _jobTitle;
            set => SetProperty(ref _jobTitle, value);
        }

        /// <summary>
        /// Only the filter and criteria modes need a name, and the search command enforces it
        /// there.
        /// </summary>
        public bool ShowFilterName => _mode != JobListMode.Search;
        public string SearchLabel => _mode == JobListMode.Search ? AppResources.SearchPageTitle : AppResources.SaveLabel;
        public string OrganizationTypeText => Describe(_searchParams.OrganizationType);
        public string OrganizationText => Describe(_searchParams.Organization);
        public string JobFamilyText => Describe(_searchParams.JobFamily);
        public string JobLevelText => Describe(_searchParams.JobLevel);
        public string RecruitmentTypeText => Describe(_searchParams.RecruitmentType);
        public string LocationText => _searchParams.DutyStation?.Name ?? AppResources.CityPlaceHolder;

        public string Params
        {
            set
            {
                // The unescaped text goes to the SearchParams string constructor; its name and
                // title are copied into the two entry fields.
                _searchParams = new SearchParams(Uri.UnescapeDataString(value));
                FilterName = _searchParams.Name;
                JobTitle = _searchParams.Title;
                Refresh();
            }
        }

        public string Mode
        {
            set
            {
                // Enum.Parse matches the name case-sensitively and throws on a name the enum
                // lacks.
                _mode = (JobListMode)Enum.Parse(typeof(JobListMode), Uri.UnescapeDataString(value));
                Refresh();
            }
        }

        public string CheckedItems
        {
            set
            {
                // The literal text "null" leaves the current selection as it was.
                if (value == "null")
                    return;
                var answer = CustomJsonSerializer.Deserialize<KeyValuePair<string, List<CheckItem>>>(Uri.UnescapeDataString(value));
                // An empty selection is stored as null, so Describe shows the "all" placeholder
                // for that field.
                var items = answer.Value.Any() ? answer.Value : null;
                // A mode not listed below leaves the params unchanged, but Refresh still runs.
                switch (Enum.Parse<MultiSelectMode>(answer.Key))
                {
                    case MultiSelectMode.OrganizationType: _searchParams.OrganizationType = items; break;
                    case MultiSelectMode.Organization: _searchParams.Organization = items; break;
                    case MultiSelectMode.JobFamily: _searchParams.JobFamily = items; break;
                    case MultiSelectMode.RecruitmentType: _searchParams.RecruitmentType = items; break;
                    case MultiSelectMode.JobLevel: _searchParams.JobLevel = items; break;
                }
                Refresh();
            }
        }

        public string City
        {
            set
            {
                if (value == "null")
                    return;
                // Unlike "null", an empty string clears the duty station.
                _searchParams.DutyStation = string.IsNullOrEmpty(value) ? null : CustomJsonSerializer.Deserialize<CheckItem>(Uri.UnescapeDataString(value));
                Refresh();
            }
        }

        private static string Describe(List<CheckItem> items)
        {
            // Null or empty gives the placeholder; otherwise the names are joined, for example
            // items named A and B give "A, B".
            return items == null || !items.Any() ? AppResources.AllEntryPlaceholder : string.Join(", ", items.Select(d => d.Name));
        }

        private void Refresh()
        {
            // Search mode always shows the search title. Other modes show the params' name if one
            // is set; otherwise Criteria shows the criteria title and any other mode shows the
            // filter title.
            Title = _mode == JobListMode.Search ? AppResources.SearchPageTitle
                : !string.IsNullOrEmpty(_searchParams.Name) ? _searchParams.Name
                : _mode == JobListMode.Criteria ? AppResources.NotificationCriteriaPageTitle : AppResources.FilterPageTitle;
            // An empty property name makes bindings re-read every property, which the computed
            // text properties need because they have no setters of their own.
            OnPropertyChanged(string.Empty);
        }

        async void OnSelectCommand(string mode)
        {
            var selectMode = Enum.Parse<MultiSelectMode>(mode);
            // Any mode not named here falls to JobLevel.
            var selected = selectMode switch
            {
                MultiSelectMode.OrganizationType => _searchParams.OrganizationType,
                MultiSelectMode.Organization => _searchParams.Organization,
                MultiSelectMode.JobFamily => _searchParams.JobFamily,
                MultiSelectMode.RecruitmentType => _searchParams.RecruitmentType,
                _ => _searchParams.JobLevel
            };
            // A missing selection is sent as an empty list.
            var route = $"MultiSelect?Mode={selectMode}&SelectedList={SerializeObject(selected ?? new List<CheckItem>())}";
            if (selectMode == MultiSelectMode.Organization)
                route += $"&GroupList={SerializeObject(_searchParams.OrganizationType ?? new List<CheckItem>())}";
            await Shell.Current.GoToAsync(route);
        }

        async void OnLocationCommand()
        {
            await Shell.Current.GoToAsync("AutoComplete");
        }

        void OnResetCommand()
        {
            // The ID survives the reset, so saving afterwards replaces the same stored filter,
            // because FilterNew removes entries by ID.
            _searchParams = new SearchParams { ID = _searchParams.ID };
            FilterName = JobTitle = "";
            Refresh();
        }

        async void OnSearchCommand()
        {
            // The fields are copied before validation, so they stay in the params even when the
            // name check stops the save.
            _searchParams.Name = FilterName;
            _searchParams.Title = JobTitle;
            if (_mode != JobListMode.Search && string.IsNullOrWhiteSpace(FilterName))
            {
                await DisplayAlert(AppResources.FilterName, AppResources.NameRequired, AppResources.OKLabel);
                return;
            }

            switch (_mode)
            {
                case JobListMode.Criteria:
                    IsBusy = true;
                    await _azureService.SetCriteriaAsync(_searchParams, false);
                    IsBusy = false;
                    await Shell.Current.GoToAsync("../");
                    break;

                case JobListMode.FilterNew:
                    // The list comes from the Storage cache; removing the entries with the same ID
                    // before adding turns the save into a replace. Assigning the list back is what
                    // writes it to Preferences.
                    var filters = Storage.FilterCriteria ?? new List<SearchParams>();
                    filters.RemoveAll(d => d.ID == _searchParams.ID);
                    filters.Add(_searchParams);
                    Storage.FilterCriteria = filters;
                    await Shell.Current.GoToAsync("../");
                    break;

                default:
                    // Search mode, and every mode other than the two above, opens the results with
                    // the params serialized into the route.
                    await Shell.Current.GoToAsync($"SearchResults?Params={SerializeObject(_searchParams)}&Mode={JobListMode.Search}");
                    break;
            }
        }

        /// <summary>
        /// Called by the page each time it appears, so the labels and title are recomputed.
        /// </summary>
        public void OnAppearing()
        {
            Refresh();
        }
    }
}
