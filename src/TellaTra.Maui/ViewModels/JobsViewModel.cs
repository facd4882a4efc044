/*
 * Drives a paged list of jobs whose source depends on the mode set through Shell query properties:
 * latest or searched jobs from AzureService, locally saved jobs, or jobs tied to a notification.
 * Every load goes through LoadItems. It reads the refresh and load-more flags to choose between
 * replacing the list and appending a page keyed by the last job's Id. It also inserts ad
 * placeholders and clears the flags in its finally block. Storage is shared state: HasChanged
 * forces a refresh on appearing, the translate command flips TranslateByGoogle, and the sort
 * dialog writes SortCriteria, which orders saved jobs.
 */
using TellaTra.Maui.Controls;
using TellaTra.Maui.Data;
using TellaTra.Maui.Models;
using TellaTra.Maui.Services;
using TellaTra.Maui.Utils;

namespace TellaTra.Maui.ViewModels
{
    /// <summary>
    /// Shell fills these three properties from the navigation query string; each setter unescapes
    /// the raw value before using it.
    /// </summary>
    [QueryProperty(nameof(Params), nameof(Params))]
    [QueryProperty(nameof(Mode), nameof(Mode))]
    [QueryProperty(nameof(NotificationId), nameof(NotificationId))]
    public class JobsViewModel : BaseViewModel
    {
        #region Fields
        string _selectedSortItem;
         readonly AzureService _azureService;
        readonly IDeviceManager _deviceManager;

        Job _selectedItem;
        bool _isRefreshing;
        bool _isLoadingMore;
        bool _showSortDialog;
        /// <summary>
        /// Set by LoadItems only when a fetch returns exactly 20 jobs; read through CanLoadMore as
        /// the load-more command's CanExecute.
        /// </summary>
        bool _canLoadMore;

        JobListMode _jobListMode;
        ImageSource _translateIcon;
        string _notificationId;
        /// <summary>
        /// Stays null when the Params query carried no criteria, so list, search and filter modes
        /// fetch the latest jobs instead of searching.
        /// </summary>
        SearchParams _searchParams;

        string _pullLabel;
        List<string> _sortOrderList;
        string _selectedOrderItem;
        List<string> _sortItemList;
        #endregion

        #region Constructors

        public JobsViewModel(AzureService azureService, IDeviceManager deviceManager)
        {
            (_azureService, _deviceManager) = (azureService, deviceManager);

            Reset = true;
            IsBusy = false;
            IsLoadingMore = false;

            Items = new ObservableCollectionFast<Job>();
            LoadItemsCommand = new Command(OnLoadItemsCommand);
            LoadMoreItemsCommand = new Command(OnLoadMoreCommand, CanLoadMore);

            ItemTapped = new Command<Job>(OnItemSelected);
            FilterCommand = new Command(OnFilterCommand);
            TranslateCommand = new Command(OnTranslateCommand, CanTranslate);
            // The handler reaches the view model only through this weak reference; if the event
            // fires after the view model is gone, the handler unsubscribes itself.
            var viewModel = new WeakReference<JobsViewModel>(this);
            EventHandler onJobSaved = null;
            OnJobSaved += onJobSaved = (sender, args) =>
            {
                if (viewModel.TryGetTarget(out var target)) target.JobsViewModel_OnJobSaved(sender, args);
                else OnJobSaved -= onJobSaved;
            };
            SortCommand = new Command(OnSortCommand);
            // Both calls read Storage, so the sort pickers start on the stored SortCriteria and
            // the translate icon matches the stored toggle.
            InstantiateSortDialog();
            ProcessIcons();

        }
        #endregion

        #region methods
        private async void OnLoadItemsCommand()
        {
            await LoadItems();
        }
        #endregion
        #region properties and commands
        public ObservableCollectionFast<Job> Items { get; }
        public Command LoadItemsCommand { get; }
        public Command LoadMoreItemsCommand { get; }
        public Command<Job> ItemTapped { get; }

        public Command SortCommand { get; set; }
        public Command SortCloseCommand { get; set; }
        public Command FilterCommand { get; set; }
        public Command TranslateCommand { get; set; }
        private bool CanTranslate() => Storage.CanTranslate;

        #region properties
        public string PullLabel
        {
            get => _pullLabel;
            set => SetProperty(ref _pullLabel, value);
        }
        public bool IsRefreshing
        {
            get => _isRefreshing;
            set => SetProperty(ref _isRefreshing, value);
        }
        public bool IsLoadingMore
        {
            get => _isLoadingMore;
            set => SetProperty(ref _isLoadingMore, value);
        }
        public bool ShowSortDialog
        {
            get => _showSortDialog;
            set => SetProperty(ref _showSortDialog, value);
        }
        /// <summary>
        /// Recomputed from IsRefreshing at the start of each LoadItems call: true replaces Items
        /// with the fetched page, false appends it.
        /// </summary>
        bool Reset { get; set; }

        #endregion
        #endregion
        #region event handlers

        private bool CanLoadMore() => _canLoadMore;

        /// <summary>
        /// Opens the Filters route in Filter mode; the criteria come back to a view model through
        /// the Params query property.
        /// </summary>
        private async void OnFilterCommand()
        {
            await Shell.Current.GoToAsync($"Filters?&{nameof(Mode)}={JobListMode.Filter}");
        }
        private async void OnTranslateCommand()
        {
            // HasChanged and IsRefreshing make the reload replace the list rather than append to
            // it. The icon is updated before the reload so it shows the new toggle state while
            // jobs load.
            Storage.HasChanged = true;
            IsBusy = true;
            Storage.TranslateByGoogle = !Storage.TranslateByGoogle;

            IsRefreshing = true;
            IsLoadingMore = false;

            ProcessIcons();
            await LoadItems();

        }
        private async void OnLoadMoreCommand()
        {
            // Stops a second page request while one is still running, since both would page from
            // the same last Id.
            if (IsLoadingMore)
                return;

            IsLoadingMore = true;

            Reset = false;
            await LoadItems();

        }
        /// <summary>
        /// Only Saved mode lists stored jobs, so other modes ignore the event.
        /// </summary>
        private async void JobsViewModel_OnJobSaved(object sender, EventArgs e)
        {
            if (JobListMode == JobListMode.Saved)
                await LoadItems();
        }
        #endregion
        #region Mode

        public string Mode
        {
            // Enum.Parse matches the enum member name case-sensitively and throws
            // ArgumentException for an unknown name.
            set => JobListMode = (JobListMode)Enum.Parse(typeof(JobListMode), Uri.UnescapeDataString(value));
        }
        public JobListMode JobListMode
        {
            get => _jobListMode;
            set
            {
                _jobListMode = value;
                SetPullLabel();
            }
        }
        private void SetPullLabel()
        {
            // Saved mode lists local jobs and shows no pull label. LoadItems blanks the label
            // while loading and calls this again in its finally block.
            PullLabel = _jobListMode == JobListMode.Saved ? "" : AppResources.PullLabel;
        }
        #endregion
        #region translate command
        public ImageSource TranslateIcon
        {
            get => _translateIcon;
            set => SetProperty(ref _translateIcon, value);
        }
        private void ProcessIcons()
        {
            // The icon stays null when translation is unavailable; otherwise one of two glyphs is
            // chosen according to the current toggle.
            TranslateIcon = null;
            if (!Storage.CanTranslate)
                return;

            if (!Storage.TranslateByGoogle)
            {
                TranslateIcon = new FontImageSource { Glyph = "\uDB80\uDEBF", FontFamily = "M" };
            }
            else
            {
                TranslateIcon = new FontImageSource { Glyph = "\uDB83\uDE06", FontFamily = "M" };
            }
        }
        #endregion
        #region load jobs
        private async Task LoadItems()
        {
            try
            {
                PullLabel = "";
               
                // Zero means the first page. When loading more, the Id of the last job in Items is
                // the key the service pages from.
                var lastId = 0L;
                if (IsLoadingMore)
                {
                    var lastJob = Items.LastOrDefault();
                    if (lastJob != null)
                        lastId = Convert.ToInt64(lastJob.Id);
                }

                // A pull-to-refresh already shows its own indicator. Otherwise a first page sets
                // IsBusy and a later page sets IsLoadingMore.
                if (!IsRefreshing)
                {
                    if (lastId == 0)
                        IsBusy = true;
                    else
                        IsLoadingMore = true;
                }
                Reset = IsRefreshing;

                var tempList = new List<Job>();
                switch (JobListMode)
                {
                    case JobListMode.List:
                    case JobListMode.Search:
                    case JobListMode.Filter:
                        JobListResult result;
                        bool isSearching = false;
                        if (_searchParams == null)
                        {
                            result = await _azureService.GetLatestAsync(lastId);
                        }
                        else
                        {
                            result = await _azureService.SearchJobsAsync(lastId, _searchParams);
                            isSearching = true;
                        }
                        // A null result is thrown into the catch below, so the user sees the
                        // network toast instead of an empty list.
                        if (result == null) 
                            throw new Exception();

                        tempList = result.Jobs; 
                        // The alert appears only when both the new page and the current list are
                        // empty. In Search mode it is followed by navigating back, since a search
                        // with no results has nothing to show.
                        if (isSearching || JobListMode == JobListMode.Search)
                            if (!tempList.Any() && !Items.Any())
                            {
                                await DisplayAlert(AppResources.NojobsFoundTitle, AppResources.NojobsFoundTitle + ". " + AppResources.NojobsFoundText + ".",AppResources.OKLabel);
                                if (JobListMode == JobListMode.Search)
                                    await Shell.Current.GoToAsync("../");
                            }
                        break;
                    case JobListMode.Saved:
                        tempList = LoadSavedjobs();
                        break;
                    case JobListMode.New:
                    case JobListMode.Notification:
                        // Without a notification id, these modes show the latest jobs. With one,
                        // they fall back to the latest jobs only when the notification's jobs and
                        // the current list are both empty.
                        if (string.IsNullOrEmpty(_notificationId))
                        {
                            var latest = await _azureService.GetLatestAsync(lastId);
                            tempList = latest.Jobs;
                                
                        }
                        else
                        {
                            tempList = await _azureService.GetNewJobsAsync(lastId, _notificationId);
                            if (!tempList.Any() && !Items.Any())
                            {
                                var latest = await _azureService.GetLatestAsync(lastId);
                                tempList = latest.Jobs;
                            }
                        }

                        break;
                }

                // The check runs before ads are inserted, so it counts jobs only. A shorter page
                // means the end was reached, and the command is told to re-query CanExecute.
                _canLoadMore = tempList.Count == 20;
                if (!_canLoadMore)
                    LoadMoreItemsCommand.ChangeCanExecute();

                // Ads go at index 8 and then 18. For example, 20 jobs become 21 after the first
                // insert and 22 after the second. 18 jobs become 19, which still passes the second
                // check, so an ad lands before the last job. 8 jobs get no ad.
                if (tempList.Count >= 9)
                    tempList.Insert(8, new Job() { IsAd = true });

                if (tempList.Count >= 19)
                    tempList.Insert(18, new Job() { IsAd = true });

                // Saved mode clears Items inside LoadSavedjobs, so the append path still replaces
                // the list there.
                if (Reset)
                    Items.Reset(tempList);
                else
                    Items.AddRange(tempList);

            }
            catch (Exception ex)
            {
                // Any failure, including the thrown null result, ends with a toast; the flags are
                // cleared here and again in finally.
                IsLoadingMore = IsRefreshing = IsBusy = false;

                await ShowToastAsync(AppResources.NetworkMessage);
            }
            finally
            {
                // Clearing HasChanged here stops the next OnAppearing from reloading again.
                // SetPullLabel restores the label blanked at the start.
                Storage.HasChanged = IsRefreshing = IsLoadingMore = IsBusy = false;
                SetPullLabel();

            }
        }

        /// <summary>
        /// Reloads when another screen changed Storage or when the list is still empty. A refresh
        /// replaces the list, while a first load appends to the empty list.
        /// </summary>
        public async void OnAppearing()
        {
            ProcessIcons();
            IsRefreshing = Storage.HasChanged;
            if (IsRefreshing || !Items.Any())
                await LoadItems();

            SelectedItem = null;
        }




        #endregion
        #region search mode
        public string Params
        {
            set
            {
                _searchParams = new SearchParams(Uri.UnescapeDataString(value));
                // When every criterion is empty or missing, the search is dropped and the list
                // behaves like plain latest jobs.
                if (_searchParams != null && string.IsNullOrEmpty(_searchParams.Title))
                    if (_searchParams.OrganizationType == null || !_searchParams.OrganizationType.Any())
                        if (_searchParams.Organization == null || !_searchParams.Organization.Any())
                            if (_searchParams.JobFamily == null || !_searchParams.JobFamily.Any())
                                if (_searchParams.RecruitmentType == null || !_searchParams.RecruitmentType.Any())
                                    if (_searchParams.JobLevel == null || !_searchParams.JobLevel.Any())
                                        if (_searchParams.DutyStation == null)
                                            _searchParams = null;
            }
        }
        #endregion

        #region NotificationId
        public string NotificationId
        {
            get => _notificationId;
            set { _notificationId = Uri.UnescapeDataString(value); ProcessNotification(); }
        }

        /// <summary>
        /// Runs fire-and-forget on a background thread, so setting NotificationId never waits for
        /// the network. Any failure, such as a non-numeric id in Convert.ToInt64, is only logged.
        /// </summary>
        private void ProcessNotification()
        {
            if (!string.IsNullOrEmpty(_notificationId))
                Task.Run(async () =>
                {
                    try
                    {

                        var notification = Storage.Notifications.FirstOrDefault(d => d.ID == Convert.ToInt64(_notificationId));
                        // A notification not yet stored locally is fetched from the service once,
                        // then looked up again.
                        if (notification == null)
                        {
                            await _azureService.GetNotificationsAsync(true);
                            notification = Storage.Notifications.FirstOrDefault(d => d.ID == Convert.ToInt64(_notificationId));
                        }

                        if (notification != null)
                        {
                            notification.HasBeenRead = true;
                            // Assigns the list to itself after flagging the item as read, so
                            // Storage's setter runs with the changed list.
                            Storage.Notifications = Storage.Notifications;

                        }
                    }
                    catch (Exception ex)
                    {
                        _deviceManager.LogException(ex);
                    }
                }).ConfigureAwait(false);
        }
        #endregion
        #region loaditems for saved and ordered jobs

        public Job SelectedItem
        {
            get => _selectedItem;
            set
            {
                // SetProperty returns true only on a real change. OnItemSelected then sets
                // SelectedItem to null, which re-enters here once with null and stops at the null
                // check. This clears the selection so the same job can be tapped again.
                if (SetProperty(ref _selectedItem, value))
                    OnItemSelected(value);
            }
        }

        async void OnItemSelected(Job job)
        {
            SelectedItem = null;
            // Taps are ignored while the sort dialog is open.
            if (job == null || ShowSortDialog)
                return;

            var pageName = DeviceInfo.Platform == DevicePlatform.iOS ? "IOSJobDetails" : "AndroidJobDetails";
            // The whole job is serialized into the query string, so the details page needs no
            // extra fetch.
            await Shell.Current.GoToAsync($"{pageName}?Job={SerializeObject(job)}");
        }

        List<Job> LoadSavedjobs()
        {
            List<Job> tempList;

            // An unknown SortItem falls back to ordering by Deadline in either direction.
            if (Storage.SortCriteria.Order == SortOrder.Ascending)
                switch (Storage.SortCriteria.Item)
                {
                    case SortItem.Deadline: tempList = Storage.SavedJobs.OrderBy(d => d.Deadline).ToList(); break;
                    case SortItem.PostedDate: tempList = Storage.SavedJobs.OrderBy(d => d.PostedDate).ToList(); break;
                    case SortItem.Dutystation: tempList = Storage.SavedJobs.OrderBy(d => d.Dutystation).ToList(); break;
                    case SortItem.Organization: tempList = Storage.SavedJobs.OrderBy(d => d.Organization).ToList(); break;
                    default: tempList = Storage.SavedJobs.OrderBy(d => d.Deadline).ToList(); break;
                }
            else
                switch (Storage.SortCriteria.Item)
                {
                    case SortItem.Deadline: tempList = Storage.SavedJobs.OrderByDescending(d => d.Deadline).ToList(); break;
                    case SortItem.PostedDate: tempList = Storage.SavedJobs.OrderByDescending(d => d.PostedDate).ToList(); break;
                    case SortItem.Dutystation: tempList = Storage.SavedJobs.OrderByDescending(d => d.Dutystation).ToList(); break;
                    case SortItem.Organization: tempList = Storage.SavedJobs.OrderByDescending(d => d.Organization).ToList(); break;
                    default: tempList = Storage.SavedJobs.OrderByDescending(d => d.Deadline).ToList(); break;
                }


            // Clearing here lets LoadItems append the sorted list even when Reset is false.
            Items.Clear();
            return tempList;
        }

        #endregion
        #region sort dialog
        void OnSortCommand()
        {
            ShowSortDialog = true;
        }
        void InstantiateSortDialog()
        {
            SortCloseCommand = new Command(OnSortDialogClosed);
            SortItemList = new List<string> { AppResources.DeadlineLabel, AppResources.PostedDateLabel, AppResources.DutystationLabel, AppResources.OrganizationLabel };
            // The pickers hold localized labels, so the item and order lists must use the same
            // AppResources strings that the Get and Set helpers compare against.
            SelectedSortItem = GetSelectedSortItem();

            SortOrderList = new List<string> { AppResources.Ascending, AppResources.Descending };
            SelectedOrderItem = GetSelectedOrder();
        }
        private string GetSelectedSortItem()
        {
            switch (Storage.SortCriteria.Item)
            {
                case SortItem.Deadline: return AppResources.DeadlineLabel;
                case SortItem.PostedDate: return AppResources.PostedDateLabel;
                case SortItem.Dutystation: return AppResources.DutystationLabel;
                case SortItem.Organization: return AppResources.OrganizationLabel;


            }

            // An unmatched SortItem leaves no label selected.
            return "";
        }
        private SortItem SetSelectedSortItem()
        {
            if (SelectedSortItem.Equals(AppResources.DeadlineLabel))
                return SortItem.Deadline;
            else if (SelectedSortItem.Equals(AppResources.PostedDateLabel))
                return SortItem.PostedDate;
            else if (SelectedSortItem.Equals(AppResources.DutystationLabel))
                return SortItem.Dutystation;
            else if (SelectedSortItem.Equals(AppResources.OrganizationLabel))
                return SortItem.Organization;

            // Any label that matches none of the four, including an empty selection, maps to
            // Deadline.
            return SortItem.Deadline;


        }

        private string GetSelectedOrder()
        {
            switch (Storage.SortCriteria.Order)
            {
                case SortOrder.Ascending: return AppResources.Ascending;
                case SortOrder.Descending: return AppResources.Descending;


            }

            return "";
        }
        private SortOrder SetSelectedSortOrder()
        {
            if (SelectedOrderItem.Equals(AppResources.Ascending))
                return SortOrder.Ascending;
            else if (SelectedOrderItem.Equals(AppResources.Descending))
                return SortOrder.Descending;

            // An unmatched or empty order label maps to Ascending.
            return SortOrder.Ascending;


        }

        public List<string> SortOrderList { get => _sortOrderList; set => SetProperty(ref _sortOrderList, value); }
        public string SelectedOrderItem { get => _selectedOrderItem; set => SetProperty(ref _selectedOrderItem, value); }
        public List<string> SortItemList { get => _sortItemList; set => SetProperty(ref _sortItemList, value); }
        public string SelectedSortItem { get => _selectedSortItem; set => SetProperty(ref _selectedSortItem, value); }

        public async void OnSortDialogClosed()
        {
            ShowSortDialog = false;

            var sortParams = new SortParams();
            sortParams.Item = SetSelectedSortItem();
            sortParams.Order = SetSelectedSortOrder();
            // The criteria are stored before the reload, so LoadSavedjobs reads the new order. The
            // reload runs in every mode, not only Saved.
            Storage.SortCriteria = sortParams;

            await LoadItems();

        }
        #endregion
    }

}
