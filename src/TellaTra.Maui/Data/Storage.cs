/*
 * Keeps the app's settings in Preferences, each under its property's own name, and keeps the
 * server and application ids in SecureStorage. Object values are stored there as JSON strings. A
 * non-null value is kept in a locked in-memory cache once it has been read or set, so each later
 * read returns that same instance. Changing that instance alters the cache, but the change reaches
 * Preferences only when the value is assigned back through its setter. The two ad flags go through
 * SetAdFlag, which raises OnShowAdChanged only when ShowAds or ShouldShowAds actually changes.
 */
using System.Text.Json;
using TellaTra.Maui.Models;
using TellaTra.Maui.Utils;

namespace TellaTra.Maui.Data;

/// <summary>
/// The app's persisted state: Preferences for settings and cached lists (each list is kept in memory
/// once read, and that same list is handed out), SecureStorage for the ids.
/// </summary>
public static class Storage
{
    /// <summary>
    /// Keyed by the same names as Preferences. A null entry counts as absent, so Get reads
    /// Preferences again for it.
    /// </summary>
    static readonly Dictionary<string, object> Cache = new();

    /// <summary>
    /// Raised with a null sender and empty args, and only from SetAdFlag.
    /// </summary>
    public static event EventHandler OnShowAdChanged;

    /// <summary>Whether the server last said to show ads.</summary>
    public static bool ShowAds
    {
        // Defaults to true, so ads show until the flag is first stored.
        get => Preferences.Default.Get(nameof(ShowAds), true);
        set => SetAdFlag(nameof(ShowAds), value);
    }

    /// <summary>
    /// False until SetIsRestored stores it, and read only through ShouldShowAds.
    /// </summary>
    static bool IsRestored => Preferences.Default.Get(nameof(IsRestored), false);

    /// <summary>Ads are on: the server shows them and no subscription was restored.</summary>
    public static bool ShouldShowAds => ShowAds && !IsRestored;

    /// <summary>
    /// Completes synchronously; the returned Task only lets callers await it.
    /// </summary>
    public static Task SetIsRestored(bool value)
    {
        SetAdFlag(nameof(IsRestored), value);
        return Task.CompletedTask;
    }

    static void SetAdFlag(string key, bool value)
    {
        // Both values are read before the write, so a change to either one raises the event. With
        // ShowAds true, storing IsRestored true turns ShouldShowAds from true to false and raises
        // it. Storing a value that is already there raises nothing. Setting ShowAds false while
        // IsRestored is true still raises it, because ShowAds itself changed.
        var (showAds, shouldShowAds) = (ShowAds, ShouldShowAds);
        Preferences.Default.Set(key, value);
        if (showAds != ShowAds || shouldShowAds != ShouldShowAds)
            OnShowAdChanged?.Invoke(null, EventArgs.Empty);
    }

    public static string SKUId
    {
        get => Preferences.Default.Get(nameof(SKUId), "");
        set => Preferences.Default.Set(nameof(SKUId), value);
    }

    /// <summary>This installation's push handle, made once.</summary>
    public static string InstallId
    {
        get
        {
            var id = Preferences.Default.Get(nameof(InstallId), "");
            // A missing or empty id is replaced by a new Guid, which is stored, so every later
            // read returns that same id.
            if (string.IsNullOrEmpty(id))
                Preferences.Default.Set(nameof(InstallId), id = Guid.NewGuid().ToString());
            return id;
        }
    }

    public static Task<string> GetServerId() => SecureStorage.GetAsync("ServerId");

    public static Task SetServerId(string id) => SecureStorage.SetAsync("ServerId", id);

    public static Task<string> GetApplicationId() => SecureStorage.GetAsync("ApplicationId");

    /// <summary>
    /// Answers the id it was given, once SecureStorage has written it.
    /// </summary>
    public static async Task<string> SetApplicationId(string id)
    {
        await SecureStorage.SetAsync("ApplicationId", id);
        return id;
    }

    public static string Locale
    {
        get => Preferences.Default.Get(nameof(Locale), "");
        set => Preferences.Default.Set(nameof(Locale), value);
    }

    /// <summary>
    /// Each time is a long under its own name and reads 0 until first set.
    /// </summary>
    public static long OrgTypeTime { get => GetTime(nameof(OrgTypeTime)); set => SetTime(nameof(OrgTypeTime), value); }
    public static long OrgTime { get => GetTime(nameof(OrgTime)); set => SetTime(nameof(OrgTime), value); }
    public static long FamilyTime { get => GetTime(nameof(FamilyTime)); set => SetTime(nameof(FamilyTime), value); }
    public static long LevelTime { get => GetTime(nameof(LevelTime)); set => SetTime(nameof(LevelTime), value); }
    public static long RecruitmentTime { get => GetTime(nameof(RecruitmentTime)); set => SetTime(nameof(RecruitmentTime), value); }
    public static long CityTime { get => GetTime(nameof(CityTime)); set => SetTime(nameof(CityTime), value); }

    static long GetTime(string key) => Preferences.Default.Get(key, 0L);

    static void SetTime(string key, long value) => Preferences.Default.Set(key, value);

    /// <summary>
    /// These lists have no default: they stay null until set, and each null read goes back to
    /// Preferences.
    /// </summary>
    public static List<CheckItem> OrganizationTypes { get => Get<List<CheckItem>>(nameof(OrganizationTypes)); set => Set(nameof(OrganizationTypes), value); }
    public static List<CheckItem> Organizations { get => Get<List<CheckItem>>(nameof(Organizations)); set => Set(nameof(Organizations), value); }
    public static List<CheckItem> Families { get => Get<List<CheckItem>>(nameof(Families)); set => Set(nameof(Families), value); }
    public static List<CheckItem> Levels { get => Get<List<CheckItem>>(nameof(Levels)); set => Set(nameof(Levels), value); }
    public static List<CheckItem> RecruitmentTypes { get => Get<List<CheckItem>>(nameof(RecruitmentTypes)); set => Set(nameof(RecruitmentTypes), value); }
    public static List<CheckItem> Cities { get => Get<List<CheckItem>>(nameof(Cities)); set => Set(nameof(Cities), value); }

    /// <summary>The notification criteria, as the server last listed them.</summary>
    public static List<SearchParams> Criteria { get => Get<List<SearchParams>>(nameof(Criteria)); set => Set(nameof(Criteria), value); }

    /// <summary>The saved search filters.</summary>
    public static List<SearchParams> FilterCriteria { get => Get<List<SearchParams>>(nameof(FilterCriteria)); set => Set(nameof(FilterCriteria), value); }

    /// <summary>
    /// A missing value gives a new empty list, which is cached but not written to Preferences until
    /// it is assigned.
    /// </summary>
    public static List<Job> SavedJobs { get => Get(nameof(SavedJobs), () => new List<Job>()); set => Set(nameof(SavedJobs), value); }

    public static SortParams SortCriteria { get => Get(nameof(SortCriteria), () => new SortParams()); set => Set(nameof(SortCriteria), value); }

    public static List<Notification> Notifications { get => Get(nameof(Notifications), () => new List<Notification>()); set => Set(nameof(Notifications), value); }

    public static bool HasChanged
    {
        get => Preferences.Default.Get(nameof(HasChanged), false);
        set => Preferences.Default.Set(nameof(HasChanged), value);
    }

    public static bool TranslateByGoogle
    {
        get => Preferences.Default.Get(nameof(TranslateByGoogle), false);
        set => Preferences.Default.Set(nameof(TranslateByGoogle), value);
    }

    public static bool CanTranslate
    {
        get => Preferences.Default.Get(nameof(CanTranslate), false);
        set => Preferences.Default.Set(nameof(CanTranslate), value);
    }

    public static bool HasReviewed
    {
        get => Preferences.Default.Get(nameof(HasReviewed), false);
        set => Preferences.Default.Set(nameof(HasReviewed), value);
    }

    /// <summary>Job details viewed, counted until the user has reviewed the app.</summary>
    public static int ActionCount
    {
        get => Preferences.Default.Get(nameof(ActionCount), 0);
        set => Preferences.Default.Set(nameof(ActionCount), value);
    }

    public static int ActionCountMin
    {
        // Defaults to 10. With HasReviewed false, CanShowReview turns true once ActionCount
        // reaches 10.
        get => Preferences.Default.Get(nameof(ActionCountMin), 10);
        set => Preferences.Default.Set(nameof(ActionCountMin), value);
    }

    public static bool CanShowReview => !HasReviewed && ActionCount >= ActionCountMin;

    /// <summary>
    /// With no cached value, an empty or missing string gives the factory's result (null without a
    /// factory) and any other string is deserialized. Either result is cached and handed out, so
    /// all callers share one instance.
    /// </summary>
    static T Get<T>(string key, Func<T> empty = null) where T : class
    {
        lock (Cache)
        {
            if (Cache.TryGetValue(key, out var value) && value != null)
                return (T)value;
            var json = Preferences.Default.Get(key, "");
            var item = string.IsNullOrEmpty(json) ? empty?.Invoke() : CustomJsonSerializer.Deserialize<T>(json);
            Cache[key] = item;
            return item;
        }
    }

    static void Set<T>(string key, T value) where T : class
    {
        lock (Cache)
        {
            Cache[key] = value;
            // Null is stored as an empty string, so a later Get falls back to the default. For
            // example, SavedJobs set to null reads back as a new empty list.
            Preferences.Default.Set(key, value == null ? "" : JsonSerializer.Serialize(value));
        }
    }
}
