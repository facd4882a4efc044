/*
 * Drives each job of the app end to end against the local server from AppFixture: start-up, the
 * job list and details, saving, sorting, translating, search, saved filters, notification
 * criteria, notifications, the menu, purchases, ads and review requests. Each test reaches a page
 * through ShowTab, Menu or a selection, acts through view-model commands or Raise inside Tap, and
 * checks the view model, Storage or the lines Printed returns. All tests share one app and one
 * Storage, so several set Storage values first or restore them in finally blocks. Phone.Answers is
 * filled before any action that asks the user something.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Handlers;
using OneSignalSDK.DotNet;
using OneSignalSDK.DotNet.Core;
using Plugin.LocalNotification;
using Plugin.StoreReview;
using TellaTra.Maui.Controls;

namespace TellaTra.Tests;

/// <summary>One test for each job of the app, through the app as MauiProgram joins it.</summary>
public class JobTests : AppTest
{
    public JobTests(AppFixture app) : base(app)
    {
    }

    [Fact]
    public async Task Start_RegistersTheUserAndLoadsTheLookupLists()
    {
        // Clears the stored id and both lookup lists, so the assertions below pass only if the
        // Created event fetches them again.
        await Storage.SetServerId("");
        Storage.OrganizationTypes = null;
        Storage.Cities = null;

        // A fresh window instead of App.Window, so Created runs the start-up path again on the app
        // that is already built.
        var window = App.MauiApp.Services.GetRequiredService<IApplication>().CreateWindow(null);
        await Tap(() => ((IWindow)window).Created());

        var serverId = await Storage.GetServerId();
        Assert.False(string.IsNullOrEmpty(serverId));
        Assert.Equal(4, Storage.OrganizationTypes.Count);
        Assert.Contains(Storage.Cities, c => c.Name == "Geneva");
        Assert.NotNull(Storage.Criteria);
        Assert.IsType<TellaTra.Maui.AppShell>(Shell.Current);
    }

    [Fact]
    public async Task JobList_ShowsTheNewestJobsWithAdSlotsAndPagesOn()
    {
        var page = await ShowTab<JobsList>();
        var vm = (JobsViewModel)page.BindingContext;

        // The 22 items are 20 jobs plus the ads at positions 8 and 18, with the newest job, id 45,
        // first.
        Assert.Equal(Text("JobListPageTitle"), page.Title);
        Assert.Equal(22, vm.Items.Count);
        Assert.Equal("45", vm.Items[0].Id);
        Assert.True(vm.Items[8].IsAd && vm.Items[18].IsAd);

        // The next page adds 22 more items, starting at index 22 with job 25, which follows on
        // from job 26, the last of the first page.
        await Tap(() => vm.LoadMoreItemsCommand.Execute(null));
        Assert.Equal(44, vm.Items.Count);
        Assert.Equal("25", vm.Items[22].Id);

        // The last load adds only 5 items, after which LoadMoreItems can no longer run.
        await Tap(() => vm.LoadMoreItemsCommand.Execute(null));
        Assert.Equal(49, vm.Items.Count);
        Assert.False(vm.LoadMoreItemsCommand.CanExecute(null));

        // Reloading starts again from the first page and drops the 27 items loaded after it.
        vm.IsRefreshing = true;
        await Tap(() => vm.LoadItemsCommand.Execute(null));
        Assert.Equal(22, vm.Items.Count);
    }

    [Fact]
    public async Task JobDetails_ShowsTheDescriptionOrAButtonAndOpensLinks()
    {
        var list = (JobsViewModel)(await ShowTab<JobsList>()).BindingContext;
        // Setting SelectedItem navigates to the details page, which is the Android one because
        // Android is the platform every test but the iOS one uses.
        await Tap(() => list.SelectedItem = list.Items.First(j => j.Id == "30"));
        var page = Assert.IsType<AndroidJobDetails>(Current);
        var vm = (JobDetailsViewModel)page.BindingContext;

        var html = Assert.IsType<HtmlWebViewSource>(vm.HtmlSource).Html;
        Assert.Contains("Consultant, Education in Emergencies", vm.CurrentJob.Title);
        Assert.Contains("<ul>", html);
        Assert.True(vm.ShowWebView);

        // The job's own link and a link tapped inside the description both print a "Browser opens"
        // line. Cancel is set on the tapped link, so the WebView does not open it itself.
        await Tap(() => vm.OpenLinkCommand.Execute(null));
        var link = new WebNavigatingEventArgs("https://www.example.org/vacancy-notice");
        await Raise(page, "WebView_OnNavigating", page, link);
        Assert.True(link.Cancel);
        var printed = Printed();
        Assert.Contains("Browser opens https://careers.example.org/jobs/30", printed);
        Assert.Contains("Browser opens https://www.example.org/vacancy-notice", printed);

        // Dark theme rebuilds the HTML with white text.
        await Tap(() => Application.Current.RequestedTheme = AppTheme.Dark);
        Assert.Contains("color:#FFFFFF;", ((HtmlWebViewSource)vm.HtmlSource).Html);
        await Tap(() => Shell.Current.GoToAsync("../"));
        // After going back and opening job 45, the HtmlSource of the earlier view model stays the
        // same object through the theme change, so a page that has been left no longer reacts to
        // the theme.
        await Tap(() => list.SelectedItem = list.Items.First(j => j.Id == "45"));
        var closed = vm.HtmlSource;
        await Tap(() => Application.Current.RequestedTheme = AppTheme.Light);
        Assert.Same(closed, vm.HtmlSource);
        // Fetched again because job 45's page has a new view model, which shows the header and the
        // view-details button text.
        vm = ViewModel<JobDetailsViewModel>();
        Assert.True(vm.Showheader);
        Assert.Equal(Text("ViewjobDetailsLabel"), vm.ButtonText);
    }

    [Fact]
    public async Task JobDetails_OnIOS_TheMoreSheetShares()
    {
        // Switching the platform makes the app open its iOS details page; finally puts Android
        // back, since the other tests assert Android pages.
        DeviceInfo.Platform = DevicePlatform.iOS;
        try
        {
            var list = (JobsViewModel)(await ShowTab<JobsList>()).BindingContext;
            await Tap(() => list.SelectedItem = list.Items.First(j => j.Id == "44"));
            var vm = Assert.IsType<IOSJobDetails>(Current).BindingContext as JobDetailsViewModel;

            // The queued answer picks the share entry in the sheet that MoreCommand shows.
            Phone.Answers.Enqueue(Text("ShareLabel"));
            await Tap(() => vm.MoreCommand.Execute(null));
            Assert.Contains(Printed(), l => l.StartsWith("Share") && l.Contains("Field Security Coordination Officer"));
        }
        finally
        {
            DeviceInfo.Platform = DevicePlatform.Android;
        }
    }

    [Fact]
    public async Task SaveJob_SetsAReminderTheDayBeforeTheDeadline_UnsaveCancelsIt_ShareShares()
    {
        // Starts with no saved jobs, so the reminder for job 43 found below can only come from
        // this save.
        Storage.SavedJobs = new List<Job>();
        var list = (JobsViewModel)(await ShowTab<JobsList>()).BindingContext;
        await Tap(() => list.SelectedItem = list.Items.First(j => j.Id == "43"));
        var vm = ViewModel<JobDetailsViewModel>();

        await Tap(() => vm.SaveCommand.Execute(null));
        Assert.Contains(Storage.SavedJobs, j => j.Id == "43");
        Assert.Equal(Text("RemoveSavedJobsLabel"), vm.SaveText);
        var reminder = (await LocalNotificationCenter.Current.GetPendingNotificationList()).Single(r => r.ReturningData == "43");
        // The reminder is due at 9:00 on the day before job 43's deadline.
        Assert.Equal(new DateTime(2027, 2, 4, 9, 0, 0), reminder.Schedule.NotifyTime);

        await Tap(() => Shell.Current.GoToAsync("../"));
        // Opening job 43 again gives a new view model that sees the job as saved, so SaveCommand
        // now removes it and cancels its reminder.
        await Tap(() => list.SelectedItem = list.Items.First(j => j.Id == "43"));
        vm = ViewModel<JobDetailsViewModel>();
        await Tap(() => vm.SaveCommand.Execute(null));
        Assert.Empty(Storage.SavedJobs);
        Assert.DoesNotContain(await LocalNotificationCenter.Current.GetPendingNotificationList(), r => r.ReturningData == "43");

        await Tap(() => vm.ShareCommand.Execute(null));
        Assert.Contains(Printed(), l => l.StartsWith("Share") && l.Contains("Environmental Affairs Officer"));
    }

    [Fact]
    public async Task SavedJobs_AreSortedAsTheSortDialogSays()
    {
        // Default sort parameters give ids 2, 3, 1, which is the order of their deadlines from
        // earliest to latest; by Index it would be 1, 2, 3.
        Storage.SortCriteria = new SortParams();
        Storage.SavedJobs = new List<Job>
        {
            new() { Id = "1", Organization = "B", Deadline = new DateTime(2027, 3, 1), Index = 1 },
            new() { Id = "2", Organization = "C", Deadline = new DateTime(2027, 1, 1), Index = 2 },
            new() { Id = "3", Organization = "A", Deadline = new DateTime(2027, 2, 1), Index = 3 }
        };
        var page = await ShowTab<SavedJobsList>();
        var vm = (JobsViewModel)page.BindingContext;
        Assert.Equal(Text("SavedJobsPageTitle"), page.Title);
        Assert.Equal(new[] { "2", "3", "1" }, vm.Items.Select(j => j.Id));

        await Tap(() => vm.SortCommand.Execute(null));
        Assert.True(vm.ShowSortDialog);
        // The dialog's choices are set on the view model directly; SortCloseCommand applies them.
        vm.SelectedSortItem = Text("OrganizationLabel");
        vm.SelectedOrderItem = Text("Descending");
        await Tap(() => vm.SortCloseCommand.Execute(null));

        // Organization descending gives C, B, A, that is ids 2, 1, 3, and the order is kept in
        // Storage.
        Assert.Equal(new[] { "2", "1", "3" }, vm.Items.Select(j => j.Id));
        Assert.Equal(SortOrder.Descending, Storage.SortCriteria.Order);
        // Emptied so later tests do not see these three jobs.
        Storage.SavedJobs = new List<Job>();
    }

    [Fact]
    public async Task Translate_ShowsGoogleTranslations()
    {
        // Set false at the start and again in finally, so whatever the translate command changes
        // does not reach other tests.
        Storage.TranslateByGoogle = false;
        try
        {
            var vm = (JobsViewModel)(await ShowTab<JobsList>()).BindingContext;
            Assert.True(vm.TranslateCommand.CanExecute(null));
            Assert.False(vm.Items.First(j => j.Id == "41").IsTranslated);

            await Tap(() => vm.TranslateCommand.Execute(null));
            var job = vm.Items.First(j => j.Id == "41");
            Assert.True(job.IsTranslated);
            Assert.Equal("Communication Consultant", job.Title);
            // The translated title is shown as three spans.
            Assert.Equal(3, job.FormattedTitle.Spans.Count);

            await Tap(() => vm.SelectedItem = vm.Items.First(j => j.Id == "40"));
            // Once translation is on, a job's details page loads a translation-service URL instead
            // of HTML; its u= parameter points at the job on the local server, App.Url followed by
            // "j?".
            var url = Assert.IsType<UrlWebViewSource>(ViewModel<JobDetailsViewModel>().HtmlSource).Url;
            Assert.StartsWith("https://translate.google.com/translate?sl=auto&tl=en", url);
            Assert.Contains($"&u={App.Url}j?", url);
        }
        finally
        {
            Storage.TranslateByGoogle = false;
        }
    }

    [Fact]
    public async Task Search_ListsAndLocationNarrowTheResults()
    {
        var page = await ShowTab<Search>();
        var vm = (SearchViewModel)page.BindingContext;

        // The field name passed to SelectCommand opens the MultiSelect page for that list.
        await Tap(() => vm.SelectCommand.Execute("OrganizationType"));
        var multiSelect = Assert.IsType<MultiSelect>(Current);
        var types = (MultiSelectViewModel)multiSelect.BindingContext;
        var secretariat = types.Items.Single(i => i.Id == "1");
        // Raising the page's SelectionChanged handler with item 1 as the added item checks it, as
        // tapping the row would.
        await Raise(multiSelect, "ItemsListView_OnSelectionChanged", multiSelect,
            new SelectionChangedEventArgs(new List<object>(), new List<object> { secretariat }));
        Assert.True(secretariat.IsChecked);
        // OK returns to the same search page, which now shows the chosen type's name.
        await Tap(() => types.OKCommand.Execute(null));
        Assert.Same(page, Current);
        Assert.Equal("UN Secretariat", vm.OrganizationTypeText);

        await Tap(() => vm.SelectCommand.Execute("Organization"));
        // With the type chosen, the organization list holds three names.
        Assert.Equal(new[] { "OCHA", "DESA", "UNOG" }, ViewModel<MultiSelectViewModel>().Items.Select(i => i.Name));
        await Tap(() => ViewModel<MultiSelectViewModel>().OKCommand.Execute(null));

        await Tap(() => vm.LocationCommand.Execute(null));
        var cities = ViewModel<AutoCompleteViewModel>();
        // Typing "gen" leaves exactly one city, which Assert.Single then hands to
        // ItemSelectedCommand.
        cities.SearchText = "gen";
        await Tap(() => cities.ItemSelectedCommand.Execute(Assert.Single(cities.FilteredItems)));
        Assert.Equal("Geneva", vm.LocationText);
        // Choosing a location keeps the earlier type choice.
        Assert.Equal("UN Secretariat", vm.OrganizationTypeText);

        await Tap(() => vm.SearchCommand.Execute(null));
        var results = Assert.IsType<SearchResults>(Current);
        // The results are the jobs that match both the type and the city, newest first.
        Assert.Equal(new[] { "35", "21", "15", "9" }, ((JobsViewModel)results.BindingContext).Items.Select(j => j.Id));
    }

    [Fact]
    public async Task SavedFilters_AreAddedEditedRunAndDeletedByLongPress()
    {
        // No saved filters at the start, so the list holds only the filter added below.
        Storage.FilterCriteria = null;
        var list = (JobsViewModel)(await ShowTab<JobsList>()).BindingContext;
        await Tap(() => list.FilterCommand.Execute(null));
        var filters = Assert.IsType<Filters>(Current);
        var vm = (FiltersViewModel)filters.BindingContext;
        Assert.Equal(Text("FilterPageTitle"), vm.Title);

        await Tap(() => vm.AddCommand.Execute(null));
        var form = ViewModel<SearchViewModel>();
        // Without a filter name the search prints the NameRequired message instead of saving.
        await Tap(() => form.SearchCommand.Execute(null));
        Assert.Contains(Printed(), l => l.Contains(Text("NameRequired")));
        form.FilterName = "Officers";
        form.JobTitle = "officer";
        // With a name the search saves the filter and returns to the Filters page.
        await Tap(() => form.SearchCommand.Execute(null));
        Assert.Same(filters, Current);
        var filter = Assert.Single(vm.FilterList);
        Assert.Equal("Officers", filter.Name);

        // Editing opens the Filter page titled with the filter's name, and saving replaces the
        // filter's title without adding a second filter.
        await Tap(() => vm.EditCommand.Execute(filter));
        Assert.IsType<Filter>(Current);
        Assert.Equal("Officers", ViewModel<SearchViewModel>().Title);
        ViewModel<SearchViewModel>().JobTitle = "legal officer";
        await Tap(() => ViewModel<SearchViewModel>().SearchCommand.Execute(null));
        filter = Assert.Single(vm.FilterList);
        Assert.Equal("legal officer", filter.Title);

        // Selecting a saved filter runs it and shows its results.
        await Tap(() => vm.SelectedItem = filter);
        var results = ((JobsViewModel)Assert.IsType<SearchResults>(Current).BindingContext).Items;
        Assert.Equal(new[] { "31", "9" }, results.Select(j => j.Id));
        await Tap(() => Shell.Current.GoToAsync("../"));
        await Menu("NotificationCriteriaPageTitle");
        await Tap(() => Shell.Current.GoToAsync("../"));

        // A second Filters page was made: the long press asks once, for the page on show.
        Assert.Same(filters, Current);
        // Empties what Printed returns, so only the action sheet below is counted.
        Printed();
        // Answers for the action sheet and then the confirmation, in the order they are asked.
        Phone.Answers.Enqueue(Text("DeleteLabel"));
        Phone.Answers.Enqueue(Text("OKLabel"));
        // SetVirtualView gives the handler a PlatformView to long-click; the long click and the
        // selection run inside one Tap, so the wait covers both.
        var handler = new SwipeViewHandler();
        handler.SetVirtualView(new SwipeView());
        await Tap(() =>
        {
            handler.PlatformView.PerformLongClick();
            vm.SelectedItem = filter;
        });
        Assert.Single(Printed(), l => l.StartsWith("Action sheet"));
        Assert.Empty(vm.FilterList);
        Assert.Empty(Storage.FilterCriteria);
    }

    [Fact]
    public async Task NotificationCriteria_AreAddedEditedAndDeletedOnTheServer()
    {
        await ShowTab<JobsList>();
        await Menu("NotificationCriteriaPageTitle");
        var vm = Assert.IsType<Filters>(Current).BindingContext as FiltersViewModel;
        Assert.Equal(Text("NotificationCriteriaPageTitle"), vm.Title);

        await Tap(() => vm.AddCommand.Execute(null));
        var form = ViewModel<SearchViewModel>();
        form.FilterName = "Rome jobs";
        // City takes the URL-escaped JSON of a city item, as SerializedCity builds it.
        form.City = SerializedCity("Rome");
        await Tap(() => form.SearchCommand.Execute(null));
        var criterion = Assert.Single(vm.FilterList, c => c.Name == "Rome jobs");
        Assert.Equal("Rome", criterion.DutyStation.Name);

        // Selecting a criterion opens it for editing, with its location already filled in.
        await Tap(() => vm.SelectedItem = criterion);
        form = ViewModel<SearchViewModel>();
        Assert.Equal("Rome", form.LocationText);
        form.JobTitle = "officer";
        await Tap(() => form.SearchCommand.Execute(null));
        // The edit reaches Storage.Criteria, keeping the name and changing the title.
        Assert.Equal("officer", Assert.Single(Storage.Criteria, c => c.Name == "Rome jobs").Title);

        // Delete asks for confirmation, which the queued OK answers.
        Phone.Answers.Enqueue(Text("OKLabel"));
        await Tap(() => vm.DeleteCommand.Execute(criterion));
        Assert.DoesNotContain(vm.FilterList, c => c.Name == "Rome jobs");
        Assert.DoesNotContain(Storage.Criteria, c => c.Name == "Rome jobs");
    }

    [Fact]
    public async Task Notifications_GroupedByCriterion_OpenTheirNewJobs()
    {
        // Two criteria are stored on the server and the notifications for them fetched before the
        // menu page opens.
        await Azure.SetCriteriaAsync(new SearchParams { Name = "Nairobi jobs", DutyStation = City("Nairobi") }, false);
        await Azure.SetCriteriaAsync(new SearchParams { Name = "Dakar jobs", DutyStation = City("Dakar") }, false);
        await Azure.GetNotificationsAsync(true);
        await ShowTab<JobsList>();

        await Menu("NotificationPageTitle");
        var groups = Assert.IsType<NotificationGroupList>(Current).BindingContext as NotificationGroupListViewModel;
        var group = groups.NotificationsList.Single(n => n.Name == "Dakar jobs");
        Assert.Equal(1, group.Badge);

        // A group opens the list of its notifications, titled with the criterion's name.
        await Tap(() => groups.SelectedItem = group);
        var notifications = Assert.IsType<Notifications>(Current).BindingContext as NotificationsViewModel;
        Assert.Equal("Dakar jobs", notifications.Title);
        var notification = Assert.Single(notifications.NotificationsList);

        await Tap(() => notifications.SelectedItem = notification);
        // Opening a notification marks it read in Storage and lists its new jobs.
        Assert.True(Storage.Notifications.Single(n => n.ID == notification.ID).HasBeenRead);
        var jobs = ((JobsViewModel)Assert.IsType<NewJobsList>(Current).BindingContext).Items;
        Assert.Equal(new[] { "41", "33", "24", "10", "7" }, jobs.Select(j => j.Id));
    }

    [Fact]
    public async Task PushNotification_Opened_ShowsItsNewJobsAtOnce()
    {
        await Azure.SetCriteriaAsync(new SearchParams { Name = "Beirut jobs", DutyStation = City("Beirut") }, false);
        var id = (await Azure.GetNotificationsAsync(true)).Single(n => n.Name == "Beirut jobs").ID;
        await ShowTab<JobsList>();

        // The opened result carries the notification's id under the "id" key.
        var opened = new NotificationOpenedResult { notification = new OSNotification() };
        opened.notification.additionalData["id"] = id;
        // Tapped while the app is in the foreground: its jobs show at once, and a later activation opens nothing more.
        await Tap(() => OneSignal.Default.RaiseNotificationOpened(opened));
        var page = Assert.IsType<NewJobsList>(Current);
        await Tap(() => ((IWindow)App.Window).Activated());
        Assert.Same(page, Current);

        // The jobs are those of the Beirut notification, newest first.
        var jobs = ((JobsViewModel)page.BindingContext).Items;
        Assert.Equal(new[] { "44", "37", "8" }, jobs.Select(j => j.Id));
        // Polled with Until because the read flag may be set after the wait in Tap has ended.
        await Until(() => Storage.Notifications.Single(n => n.ID == id).HasBeenRead);
    }

    [Fact]
    public async Task Menu_TellsAFriendOpensPrivacyAndManagesSubscriptions()
    {
        await ShowTab<JobsList>();
        await Menu("TellafriendLabel");
        await Menu("PrivacyLabel");
        var printed = Printed();
        // Tell a friend shares the app message under the share label; privacy opens the privacy
        // page in the browser.
        Assert.Contains(printed, l => l.StartsWith($"Share [{Text("ShareLabel")}] {Text("AmazingAppMsg")}"));
        Assert.Contains("Browser opens https://www.careerlistings.example/privacy.html", printed);

        // With a subscription SKU stored and IsRestored true, the shell's menu item turns into
        // managing subscriptions, which opens the store's subscription page.
        Storage.SKUId = "com.solviren.tellatra1m";
        await Tap(() => Storage.SetIsRestored(true));
        var shell = (TellaTra.Maui.AppShell)Shell.Current;
        Assert.Equal(Text("ManageSubs"), shell.SubscriptionText);
        await Menu("ManageSubs");
        Assert.Contains(Printed(), l => l.Contains("play.google.com/store/account/subscriptions"));

        // Setting IsRestored false turns the item back into removing ads.
        await Tap(() => Storage.SetIsRestored(false));
        Assert.Equal(Text("RemoveAdsLabel"), shell.SubscriptionText);
    }

    [Fact]
    public async Task RemoveAds_PurchaseOfThe3MonthOptionIsRefusedByTheStore()
    {
        await ShowTab<JobsList>();
        // The first answer picks the three-month option from the sheet that also offers restoring
        // purchases, and the second dismisses the error; the store refuses that purchase, so the
        // billing-unavailable message is printed.
        Phone.Answers.Enqueue("tellatra3m - US$0.99");
        Phone.Answers.Enqueue(Text("OKLabel"));
        await Menu("RemoveAdsLabel");

        var printed = Printed();
        Assert.Contains(printed, l => l.StartsWith("Action sheet") && l.Contains(Text("RestorePurchasesLabel")));
        Assert.Contains("Store: the purchase of com.solviren.tellatra3m fails", printed);
        Assert.Contains(printed, l => l.Contains(Text("BillingUnvailableLabel")));
    }

    [Fact]
    public async Task Ads_ShowWhileOn_AndHideForSubscribers()
    {
        var vm = (JobsViewModel)(await ShowTab<JobsList>()).BindingContext;
        Storage.ShowAds = true;
        await Storage.SetIsRestored(false);
        var banner = new AdmobBanner();
        var handler = App.MauiApp.Services.GetRequiredService<IMauiHandlersFactory>().GetHandler(typeof(AdmobBanner));
        // NoFill is on only while the handler connects, so the banner's first request gets no ad
        // and the banner stays hidden and unloaded.
        Android.Gms.Ads.AdView.NoFill = true;
        await Tap(() => handler.SetVirtualView(banner));
        Android.Gms.Ads.AdView.NoFill = false;
        Assert.False(banner.IsAdLoaded || banner.IsVisible);
        // Turning IsRestored on and off makes the banner request again, now filled: it loads,
        // shows and is at least 50 high.
        await Tap(() => Storage.SetIsRestored(true));
        await Tap(() => Storage.SetIsRestored(false));
        Assert.True(banner.IsAdLoaded);
        Assert.True(banner.IsVisible && banner.HeightRequest >= 50);
        Assert.True(vm.ShowAds);

        // For a subscriber both the banner and the list's ads are hidden.
        await Tap(() => Storage.SetIsRestored(true));
        Assert.False(banner.IsVisible);
        Assert.False(vm.ShowAds);
        await Storage.SetIsRestored(false);

        // After a full collection and its finalizers, the view model must no longer be reachable
        // from anything the app holds.
        var closed = Unheld();
        GC.Collect();
        GC.WaitForPendingFinalizers();
        Assert.False(closed.IsAlive);
    }

    /// <summary>
    /// A separate method, so no local in the test keeps the object alive while it is collected.
    /// </summary>
    WeakReference Unheld() => new(App.MauiApp.Services.GetRequiredService<JobsViewModel>());

    [Fact]
    public async Task Review_IsRequestedWhenLeavingJobDetailsAfterEnoughViews()
    {
        Storage.HasReviewed = false;
        // From a count of 8 against a minimum of 10, leaving the first details page requests no
        // review and leaving the second does, so two views reach the minimum; the minimum is then
        // raised to 50.
        Storage.ActionCountMin = 10;
        Storage.ActionCount = 8;
        var requests = CrossStoreReview.Current.Requests;
        var list = (JobsViewModel)(await ShowTab<JobsList>()).BindingContext;

        await Tap(() => list.SelectedItem = list.Items[0]);
        await Tap(() => Shell.Current.GoToAsync("../"));
        Assert.Equal(requests, CrossStoreReview.Current.Requests);

        await Tap(() => list.SelectedItem = list.Items[0]);
        await Tap(() => Shell.Current.GoToAsync("../"));
        Assert.Equal(requests + 1, CrossStoreReview.Current.Requests);
        Assert.Equal(50, Storage.ActionCountMin);
    }

    /// <summary>
    /// Throws unless exactly one stored city has this name.
    /// </summary>
    static CheckItem City(string name) => Storage.Cities.Single(c => c.Name == name);

    /// <summary>
    /// The city as URL-escaped JSON, the form in which SearchViewModel.City is set.
    /// </summary>
    static string SerializedCity(string name) => Uri.EscapeDataString(System.Text.Json.JsonSerializer.Serialize(City(name)));
}
