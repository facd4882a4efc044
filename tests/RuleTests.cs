/*
 * Checks the app's search, criteria, lookup-list, notification, ad and subscription rules. Each
 * test reads and writes Storage, calls Azure directly, or drives pages through ShowTab, Tap and
 * Menu. Several tests change shared state such as Storage.Levels, Storage.ShowAds or the restored
 * flag and set it back at their end, so later tests start from the usual values. One test starts a
 * local web server that answers a single endpoint.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Plugin.InAppBilling;
using TellaTra.Maui.Services;

namespace TellaTra.Tests;

/// <summary>The rules, branches and error paths the jobs rest on.</summary>
public class RuleTests : AppTest
{
    public RuleTests(AppFixture app) : base(app)
    {
    }

    [Fact]
    public async Task SearchQuery_SendsOrganizationTypesPrefixed_AndOrganizationsOverrideThem()
    {
        // Filtering by organization type alone returns 13 jobs, all from the three organizations
        // listed below.
        var secretariat = Storage.OrganizationTypes.Where(t => t.Id == "1").ToList();
        var byType = await Azure.SearchJobsAsync(0, new SearchParams { OrganizationType = secretariat });
        Assert.Equal(13, byType.Jobs.Count);
        Assert.All(byType.Jobs, j => Assert.Contains(j.Organization, new[] { "OCHA", "DESA", "UNOG" }));

        var wfp = Storage.Organizations.Where(o => o.Name == "WFP").ToList();
        var levels = Storage.Levels.Where(l => l.Name == "P-3").ToList();
        // The type list is still sent here. The WFP and P-3 search still yields exactly these
        // three ids in this order, so the given organization decides the result.
        var byOrganization = await Azure.SearchJobsAsync(0, new SearchParams { OrganizationType = secretariat, Organization = wfp, JobLevel = levels });
        Assert.Equal(new[] { "33", "23", "11" }, byOrganization.Jobs.Select(j => j.Id));
    }

    [Fact]
    public async Task Criteria_AreMappedBackToTheLookupLists()
    {
        var secretariat = Storage.OrganizationTypes.Where(t => t.Id == "1").ToList();
        var who = Storage.Organizations.Where(o => o.Name == "WHO").ToList();
        var levels = Storage.Levels.Where(l => l.Name == "P-4").ToList();
        var geneva = Storage.Cities.Single(c => c.Name == "Geneva");
        // Passing false saves the criterion. The second call gives an empty Name, which exercises
        // the default naming checked below.
        await Azure.SetCriteriaAsync(new SearchParams { Name = "By type", Title = "officer", OrganizationType = secretariat, JobLevel = levels, DutyStation = geneva }, false);
        await Azure.SetCriteriaAsync(new SearchParams { Name = "", Organization = who }, false);

        var byType = Storage.Criteria.Single(c => c.Name == "By type");
        Assert.Equal("UN Secretariat", Assert.Single(byType.OrganizationType).Name);
        // An organization that was never set comes back as null, not as an empty list. The type
        // and level come back as items from the lookup lists.
        Assert.Null(byType.Organization);
        Assert.Equal("P-4", Assert.Single(byType.JobLevel).Name);
        Assert.Equal("Geneva", byType.DutyStation.Name);
        Assert.Equal("officer", byType.Title);
        // The empty name was replaced by the localized CriterionLabel text plus " 1".
        var unnamed = Storage.Criteria.Single(c => c.Name == Text("CriterionLabel") + " 1");
        Assert.Equal("WHO", Assert.Single(unnamed.Organization).Name);

        // Passing true deletes the criterion, which the DoesNotContain check confirms by ID for
        // both.
        await Azure.SetCriteriaAsync(byType, true);
        await Azure.SetCriteriaAsync(unnamed, true);
        Assert.DoesNotContain(Storage.Criteria, c => c.ID == byType.ID || c.ID == unnamed.ID);

        var cachedLevels = Storage.Levels;
        Storage.Levels = null;
        // Port 0 lets the system pick a free port, and Urls.First() then gives the bound address.
        await using var levelsDown = WebApplication.Create(new[] { "--urls", "http://127.0.0.1:0" });
        // The joblevel is a JSON array inside a string, and Storage.Levels is null at this point.
        levelsDown.MapGet("/User/GetCriteria", () => new[] { new { id = 7, name = "P-4 anywhere", joblevel = "[\"4\"]" } });
        await levelsDown.StartAsync();
        Keys.AzureUrl = levelsDown.Urls.First() + "/";
        await Azure.GetCriteriaAsync();
        // The criterion still loads with no levels cache, so a missing cache does not drop it.
        Assert.Equal("P-4 anywhere", Assert.Single(Storage.Criteria).Name);
        // Puts the levels back for the tests that follow.
        Storage.Levels = cachedLevels;
    }

    [Fact]
    public async Task DataUpdates_ClearOnlyTheListsThatChanged()
    {
        var stale = new List<CheckItem> { new() { Id = "99", Name = "Old" } };
        Storage.OrganizationTypes = stale;
        // A time of 1 makes the stale organization types look out of date.
        Storage.OrgTypeTime = 1;
        Storage.Levels = stale;

        await Azure.CheckUpdatesAsync();
        Assert.Null(Storage.OrganizationTypes);
        Assert.True(Storage.OrgTypeTime > 1);
        // Levels keeps the very same instance, so CheckUpdatesAsync cleared only the list that
        // changed.
        Assert.Same(stale, Storage.Levels);

        Storage.Levels = null;
        // With the caches empty, the getters reload and give 4 organization types and 8 levels.
        Assert.Equal(4, (await Azure.GetOrganizationTypesAsync()).Count);
        Assert.Equal(8, (await Azure.GetJobLevelsAsync()).Count);
    }

    [Fact]
    public async Task JobList_WithoutNetwork_ShowsAToast()
    {
        // The service now points at a local address where the request fails, which drives the
        // network error path.
        Keys.AzureUrl = "http://127.0.0.1:9/";
        var vm = (JobsViewModel)(await ShowTab<JobsList>()).BindingContext;

        Assert.Empty(vm.Items);
        // Printed collects the fixture's output, where toasts carry the "Toast: " prefix.
        Assert.Contains("Toast: " + Text("NetworkMessage"), Printed());
    }

    [Fact]
    public async Task EmptySearch_ListsTheLatestJobs()
    {
        var page = await ShowTab<Search>();
        await Tap(() => ((SearchViewModel)page.BindingContext).SearchCommand.Execute(null));

        var results = (JobsViewModel)Assert.IsType<SearchResults>(Current).BindingContext;
        // An empty search opens SearchResults with 22 jobs, and id 45 is first.
        Assert.Equal(22, results.Items.Count);
        Assert.Equal("45", results.Items[0].Id);
    }

    [Fact]
    public async Task SearchWithoutResults_AlertsAndGoesBack()
    {
        var page = await ShowTab<Search>();
        var vm = (SearchViewModel)page.BindingContext;
        vm.JobTitle = "astronaut";
        await Tap(() => vm.SearchCommand.Execute(null));

        // A title that matches nothing leaves Search as the current page and prints the
        // NojobsFoundText alert.
        Assert.Same(page, Current);
        Assert.Contains(Printed(), l => l.Contains(Text("NojobsFoundText")));
    }

    [Fact]
    public async Task Notifications_AreGroupedWithUnreadBadges_OrListedForASingleCriterion()
    {
        // Two names: A has one unread and one read notification, and B has one unread.
        Storage.Notifications = new List<Notification>
        {
            new() { ID = 101, Name = "A", Message = "old", SentDate = new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc) },
            new() { ID = 102, Name = "A", Message = "new", SentDate = new DateTime(2026, 12, 3, 0, 0, 0, DateTimeKind.Utc), HasBeenRead = true },
            new() { ID = 103, Name = "B", Message = "b", SentDate = new DateTime(2026, 12, 2, 0, 0, 0, DateTimeKind.Utc) }
        };
        await ShowTab<JobsList>();
        await Menu("NotificationPageTitle");
        var groups = ViewModel<NotificationGroupListViewModel>().NotificationsList;
        Assert.Equal(new[] { "A", "B" }, groups.Select(g => g.Name));
        // Each badge counts only unread items, so A shows 1 even though it holds 2 notifications.
        Assert.Equal(new[] { 1, 1 }, groups.Select(g => g.Badge));
        // The group message comes from A's newest notification, even though that one is already
        // read.
        Assert.Equal("new", groups[0].GroupMessage);

        // With only one name left, the same menu entry opens that name's Notifications page
        // instead of the group list.
        Storage.Notifications.RemoveAll(n => n.Name == "B");
        await ShowTab<JobsList>();
        await Menu("NotificationPageTitle");
        var notifications = Assert.IsType<Notifications>(Current).BindingContext as NotificationsViewModel;
        Assert.Equal("A", notifications.Title);
        Assert.Equal(2, notifications.NotificationsList.Count);
    }

    [Fact]
    public async Task Storage_AdsFollowTheServerAndSubscriptions_AndReadStateOutlivesARefresh()
    {
        Storage.ShowAds = true;
        await Storage.SetIsRestored(false);
        var changes = 0;
        EventHandler count = (o, e) => changes++;
        Storage.OnShowAdChanged += count;
        // After subscribing, four changes follow but only two events arrive, so some of these
        // steps raise none.
        await Storage.SetIsRestored(true);
        Assert.False(Storage.ShouldShowAds);
        Storage.ShowAds = true;
        Storage.ShowAds = false;
        await Storage.SetIsRestored(false);
        Storage.OnShowAdChanged -= count;
        Assert.Equal(2, changes);
        // Once restore is cleared, ShowAds set to false still hides ads.
        Assert.False(Storage.ShouldShowAds);
        Storage.ShowAds = true;

        await Azure.SetCriteriaAsync(new SearchParams { Name = "Paris jobs", DutyStation = Storage.Cities.Single(c => c.Name == "Paris") }, false);
        Storage.Notifications = new List<Notification> { new() { ID = -1, Name = "Gone" } };
        var notification = (await Azure.GetNotificationsAsync(true)).Single(n => n.Name == "Paris jobs");
        // A refresh with true replaces the stored list with the server's, so the local ID -1 entry
        // is gone.
        Assert.DoesNotContain(Storage.Notifications, n => n.ID == -1);
        notification.HasBeenRead = true;
        // Assigning the list to itself goes through the setter, so the changed read flag is
        // stored.
        Storage.Notifications = Storage.Notifications;
        await Azure.GetNotificationsAsync(true);
        // The read flag survives the second refresh for the same ID.
        Assert.True(Storage.Notifications.Single(n => n.ID == notification.ID).HasBeenRead);
    }

    [Fact]
    public async Task Restore_ReportsOwnedSubscriptionsOnly()
    {
        var iab = App.MauiApp.Services.GetRequiredService<IAB>();
        Assert.Equal(Text("PurchasesNOTRestoredLabel"), await iab.RestoreAllPurchasesAsync());
        // With nothing owned, restore returns the not-restored text and the server reports no
        // subscription.
        Assert.False(await Azure.GetSubscriptionsAsync());

        CrossInAppBilling.Current.Own(new InAppBillingPurchase { Id = "GPA.1", ProductId = "com.solviren.tellatra12m", PurchaseToken = "token", TransactionDateUtc = DateTime.UtcNow });
        Assert.Equal(Text("PurchasesRestoredLabel"), await iab.RestoreAllPurchasesAsync());
        Assert.Equal("com.solviren.tellatra12m", Storage.SKUId);
        Assert.False(Storage.ShouldShowAds);
        Assert.True(await Azure.GetSubscriptionsAsync());
        // After restore, the purchase's product id is kept as SKUId, ads stay hidden, and the
        // server turns ads off in the latest results.
        Assert.False((await Azure.GetLatestAsync(0)).Showads);
        // Clears the restored state and the ads flag for later tests.
        await Storage.SetIsRestored(false);
        Storage.ShowAds = true;
    }

    [Fact]
    public async Task UnknownUser_IsRegisteredAgain()
    {
        await Storage.SetServerId("9999");
        // An ID the server does not know leads to a new registration, and a different non-empty
        // server ID is stored.
        await Azure.UpdateServerDetailsAsync();

        var serverId = await Storage.GetServerId();
        Assert.False(string.IsNullOrEmpty(serverId));
        Assert.NotEqual("9999", serverId);
    }
}
