/*
 * Handles every server call the app makes: registering the device, tracking subscriptions,
 * downloading localized lookup lists, searching jobs, saving search criteria and fetching
 * notifications. Calls tied to a user first resolve a numeric server user id, usually through
 * GetOrCreateServerId, which reads it from Storage or registers the device to get one. They then
 * send a string dictionary through the MobileServiceClient. Storage is the shared state: it holds
 * the server id, the cached lookup lists, the criteria, the notifications and the ShowAds and
 * CanTranslate flags. A cached lookup list is refetched only after CheckUpdatesAsync has cleared
 * it. Failures become null, false or empty results unless _debug is set, in which case the catch
 * blocks rethrow.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Threading;
using OneSignalSDK.DotNet;
using Plugin.InAppBilling;
using TellaTra.Maui.Models;
using TellaTra.Maui.Services;
using TellaTra.Maui.Utils;

namespace TellaTra.Maui.Data
{
    public class AzureService
    {
        private readonly MobileServiceClient _client;
        private readonly IDeviceManager _deviceManager;

        /// <summary>
        /// When true, every catch block rethrows instead of returning its fallback value.
        /// </summary>
        private bool _debug;
        /// <summary>
        /// Time limit in milliseconds (30 seconds) raced against requests with Task.WhenAny. A
        /// request that runs past it is not cancelled; its result is simply ignored.
        /// </summary>
        private const int Timeout = 30000;
        private string _locale;

        public AzureService(IDeviceManager deviceManager)
        {
            _deviceManager = deviceManager;
            _client = new MobileServiceClient();
            _locale = AppResources.DateCultureInfo;
        }

        /// <summary>
        /// Locale sent with lookup and job requests. When Storage.TranslateByGoogle is on, a "G" is
        /// appended, so a culture of "en" is sent as "enG".
        /// </summary>
        private string Locale
        {
            get => Storage.TranslateByGoogle ? _locale + "G" : _locale;
            set => _locale = value;
        }

        /// <summary>
        /// Sends the device's current details to the server under its server id. If the server
        /// rejects them, it clears the stored id and tries once more. The second run finds no
        /// stored id, so it registers again through GetServerIdAsync before posting.
        /// </summary>
        public async Task UpdateServerDetailsAsync(int attempt = 0)
        {
            try
            {
                // Combines the app build, the app version and the OS version. For example, build
                // "12", version "1.2" and OS "17.0" give "12(1.2)-17.0".
                var installationId = $"{AppInfo.BuildString}({AppInfo.VersionString})-{DeviceInfo.VersionString}";
                var token = Storage.InstallId;
                var serverId = await Storage.GetServerId();
                // With no stored id, the device registers first. If registration also yields
                // nothing, the method returns without posting.
                if (String.IsNullOrEmpty(serverId))
                {
                    serverId = await GetServerIdAsync();
                    if (String.IsNullOrEmpty(serverId))
                        return;
                }

                // The sign is flipped, so a device at UTC+02:00 sends -120 and one at UTC+05:30
                // sends -330. Invariant culture keeps any decimal point as a dot whatever the
                // device language.
                var offset = -TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow);

                var applicationId = await GetOrCreateApplicationId();
                var user = new User
                {
                    Id = serverId,
                    Offset = offset.TotalMinutes.ToString(CultureInfo.InvariantCulture),
                    PNShandle = token,
                    InstallationId = installationId,
                    Hub = GetHub().ToString(),
                    Locale = AppResources.DateCultureInfo,
                    Uuid = applicationId
                };
                var res = await _client.PostItemAsync<User>("User/UpdateUserDetails", user);
                // A false result means the server did not accept the details for this id. The
                // attempt argument limits the retry to one, so a server that keeps refusing cannot
                // cause endless recursion.
                if (!res)
                {
                    // It seems the user is not available in the server, retry everything
                    await Storage.SetServerId("");
                    if(attempt == 0)
                        await UpdateServerDetailsAsync(1);
                }
                
            }
            catch (Exception e)
            {
                if (_debug)
                    throw;
            }
        }

        /// <summary>
        /// Returns the stored server id unless reset is true. Otherwise it registers the
        /// application id, UTC offset and hub value with the server and stores the id it returns.
        /// On any failure the stored id is cleared and an empty string is returned.
        /// </summary>
        private async Task<string> GetServerIdAsync(bool reset = false)
        {
            try
            {
                if (!reset)
                {
                    var id = await Storage.GetServerId();
                    if (!String.IsNullOrEmpty(id))
                    {
                        return id;
                    }
                }

                var uuid = await GetOrCreateApplicationId();
                var hub = GetHub();
                var offset = -TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow);
                var dic = new Dictionary<string, string>
                {
                    {"id", uuid},
                    {"offset", offset.TotalMinutes.ToString(CultureInfo.InvariantCulture)},
                    {"hub", hub.ToString()},
                };
                // The Id of the returned CheckItem is the user's server id, which later calls send
                // as "id", "u" or "userid".
                var user = await _client.GetDataAsync<CheckItem>("User/GetID", dic);
                await Storage.SetServerId(user.Id);
                return user.Id;
            }
            catch (Exception e)
            {
                // Clearing the id makes the next caller ask the server again instead of reusing an
                // id that may be bad.
                await Storage.SetServerId("");
                if (_debug)
                    throw;
            }

            return string.Empty;
        }

        /// <summary>
        /// Asks the server whether this user has an active subscription and stores the answer in
        /// Storage as the restored flag. It returns false when there is no server id, the request
        /// times out or anything fails.
        /// </summary>
        public async Task<bool> GetSubscriptionsAsync()
        {
            try
            {
                var serverId = await GetOrCreateServerId();
                if (String.IsNullOrEmpty(serverId))
                    return false;

                var dic = new Dictionary<string, string>
                {
                    {"id", serverId}
                };
                var t = _client.GetDataAsync<bool>("User/GetSubscriptions", dic);

                // Waits for the request or the timeout, whichever ends first. A timeout leaves t
                // unfinished, so res stays null and the method returns false without changing the
                // stored flag.
                await Task.WhenAny(t, Task.Delay(Timeout));
                // A faulted request also counts as completed. Reading Result then throws an
                // AggregateException, which the catch turns into false.
                bool? res = t.IsCompleted ? t.Result : null;
                if (res == null)
                    return false;

                await Storage.SetIsRestored(res.Value);

                return res.Value;
            }
            catch
            {
                if (_debug)
                    throw;
                // Unlike a timeout, an error resets the restored flag to false.
                await Storage.SetIsRestored(false);
                return false;
            }
        }

        /// <summary>
        /// Resolves the server id in three steps: the stored value, then a full
        /// UpdateServerDetailsAsync (which registers and stores an id when none exists), then a
        /// direct GetServerIdAsync as a last try. It returns an empty string if all three fail, and
        /// callers treat that as "not signed up".
        /// </summary>
        private async Task<string> GetOrCreateServerId()
        {
            var serverId = await Storage.GetServerId();
            if (!String.IsNullOrEmpty(serverId))
                return serverId;
            await UpdateServerDetailsAsync(0);
            // UpdateServerDetailsAsync returns nothing, so the id is read back from Storage to see
            // whether it got one.
            serverId = await Storage.GetServerId();
            if (String.IsNullOrEmpty(serverId))
                serverId = await GetServerIdAsync();
            return serverId;
        }

        /// <summary>
        /// Returns the stored application id, or stores the device manager's id on first use. The
        /// same id is sent as "id" when registering, as Uuid in the user details and as the vendor
        /// id of purchases.
        /// </summary>
        private async Task<string> GetOrCreateApplicationId()
        {
            var applicationId = await Storage.GetApplicationId();
            if (string.IsNullOrEmpty(applicationId))
            {
                // The value returned by SetApplicationId is used as the id, not the raw device
                // value.
                applicationId = await Storage.SetApplicationId(_deviceManager.ApplicationId);
            }

            return applicationId;
        }

        /// <summary>
        /// Reports a store purchase to the server for this user. It returns the server's answer,
        /// and clears the restored flag when the answer is false or the call fails.
        /// </summary>
        public async Task<bool> UpdateSubscriptionsAsync(InAppBillingPurchase purchase)
        {
            try
            {
                var serverId = await GetOrCreateServerId();
                if (String.IsNullOrEmpty(serverId))
                    return false;

                var nfo = new InAppPurchase()
                {
                    UserID = Convert.ToInt64(serverId),
                    OrderId = purchase.Id,
                    TransactionDateUtc = purchase.TransactionDateUtc,
                    ExpiryDateUtc = purchase.TransactionDateUtc,
                    ProductId = purchase.ProductId,
                    PurchaseToken = purchase.PurchaseToken ?? "NULL",
                    Payload = DeviceInfo.Platform.ToString(),
                    UniqueVendorIdentifier = await GetOrCreateApplicationId()
                };
                var res = await _client.PostItemAsync<InAppPurchase, bool>("User/UpdateSubscriptions", nfo);
                if (!res)
                    await Storage.SetIsRestored(false);
                return res;
            }
            catch
            {
                if (_debug)
                    throw;
                await Storage.SetIsRestored(false);
                return false;
            }
        }

        /// <summary>
        /// Sets ShowAds to the opposite of the subscription state. Because GetSubscriptionsAsync
        /// returns false on timeouts and errors, ads are turned on whenever the check cannot
        /// confirm a subscription.
        /// </summary>
        public async Task CheckSubscriptionsAsync()
        {
            try
            {
                Storage.ShowAds = !await GetSubscriptionsAsync();
            }
            catch
            {
                if (_debug)
                    throw;
            }
        }

        /// <summary>
        /// Picks the hub value sent with registration and user details. Only iOS gets 22; every
        /// other platform gets 23.
        /// </summary>
        private static int GetHub()
        {
            return DeviceInfo.Platform == DevicePlatform.iOS ? 22 : 23;
        }

        /// <summary>
        /// Fetches a map from lookup-category name to a version number. It returns null on timeout
        /// and an empty map on error.
        /// </summary>
        private async Task<Dictionary<string, long>> GetUpdatesAsync()
        {
            try
            {
                var dic = new Dictionary<string, string>();
                var t = _client.GetDataAsync<Dictionary<string, long>>("User/GetDataUpdates", dic);

                await Task.WhenAny(t, Task.Delay(Timeout));
                return t.IsCompleted ? t.Result : null;
            }
            catch
            {
                if (_debug)
                    throw;

                return new Dictionary<string, long>();
            }
        }

        public async Task CheckUpdatesAsync()
        {
            try
            {
                // Keeps Storage.Locale in line with the current UI culture. The comparison ignores
                // case, so "en-US" and "en-us" count as equal.
                if (!AppResources.DateCultureInfo.Equals(Storage.Locale, StringComparison.OrdinalIgnoreCase))
                {
                    Storage.Locale = AppResources.DateCultureInfo;
                }

                // The copy uses a case-insensitive comparer, so a key of "org" still matches
                // "Org". If GetUpdatesAsync timed out and returned null, this constructor throws,
                // and the catch below ends the check without touching any cache.
                var updates = new Dictionary<string, long>(await GetUpdatesAsync(),
                    StringComparer.OrdinalIgnoreCase);
                // Each block follows one rule. A server value above the stored one clears that
                // cached list, so its getter refetches it. For example, with a stored OrgTypeTime
                // of 100 and a server value of 150, OrganizationTypes is cleared and the time
                // becomes 150.
                if (updates.TryGetValue("OrgType", out var value))
                {
                    var dbVal = Storage.OrgTypeTime;
                    if (value > dbVal)
                        Storage.OrganizationTypes = null;
                    // The stored value is replaced whenever it differs, even when the server value
                    // is lower. In that case the cache is kept and only the time changes; a server
                    // value of 90 against a stored 100 leaves the list and stores 90.
                    if (Storage.OrgTypeTime != value)
                        Storage.OrgTypeTime = value;
                }

                if (updates.TryGetValue("Org", out value))
                {
                    var dbVal = Storage.OrgTime;
                    if (value > dbVal)
                        Storage.Organizations = null;
                    if (Storage.OrgTime != value)
                        Storage.OrgTime = value;
                }

                if (updates.TryGetValue("Family", out value))
                {
                    var dbVal = Storage.FamilyTime;
                    if (value > dbVal)
                        Storage.Families = null;
                    if (Storage.FamilyTime != value)
                        Storage.FamilyTime = value;
                }

                if (updates.TryGetValue("Level", out value))
                {
                    var dbVal = Storage.LevelTime;
                    if (value > dbVal)
                        Storage.Levels = null;
                    if (Storage.LevelTime != value)
                        Storage.LevelTime = value;
                }

                if (updates.TryGetValue("Recruitment", out value))
                {
                    var dbVal = Storage.RecruitmentTime;
                    if (value > dbVal)
                        Storage.RecruitmentTypes = null;
                    if (Storage.RecruitmentTime != value)
                        Storage.RecruitmentTime = value;
                }

                if (updates.TryGetValue("City", out value))
                {
                    var dbVal = Storage.CityTime;
                    if (value > dbVal)
                        Storage.Cities = null;
                    if (Storage.CityTime != value)
                        Storage.CityTime = value;
                }
            }
            catch
            {
                if (_debug)
                    throw;
            }
        }

        /// <summary>
        /// Downloads the user's saved criteria and rebuilds them as SearchParams. Stored id strings
        /// are resolved into the cached lookup objects, which are fetched as needed. The result
        /// goes into Storage.Criteria. Only when at least one criterion exists does it then request
        /// push permission and link the push identity to the server id.
        /// </summary>
        public async Task GetCriteriaAsync()
        {
            try
            {
                var serverId = await GetOrCreateServerId();
                if (String.IsNullOrEmpty(serverId))
                    return;

                var dic = new Dictionary<string, string>
                {
                    {"id", serverId}
                };
                var t = _client.GetDataAsync<List<UserCriterion>>("User/GetCriteria", dic);

                await Task.WhenAny(t, Task.Delay(Timeout));
                var data = t.IsCompleted ? t.Result : null;
                // No criteria, or a timed-out request, stores an empty list and returns early, so
                // the push prompt below is skipped.
                if (data == null || !data.Any())
                {
                    Storage.Criteria = new List<SearchParams>();
                    return;
                }

                var searchParams = new List<SearchParams>();
                foreach (var criteria in data)
                {
                    var item = new SearchParams
                    {
                        Name = !string.IsNullOrEmpty(criteria.Name) ? criteria.Name : AppResources.CriterionLabel + " 1",
                        ID = criteria.Id,
                    };
                    if (!String.IsNullOrEmpty(criteria.Title))
                        item.Title = criteria.Title;
                    if (!String.IsNullOrEmpty(criteria.Organization))
                    {
                        // Each list field is a JSON array of id strings, the same format that
                        // SetCriteriaAsync sends.
                        var items = CustomJsonSerializer.Deserialize<List<string>>(criteria.Organization);
                        if (items.Any())
                        {
                            // A "C" prefix marks an organization-type id. If any entry has it, the
                            // whole list is treated as types; otherwise it is treated as
                            // organizations, so the two kinds are never mixed in one criterion.
                            if (items.Any(d => d.StartsWith("C", StringComparison.OrdinalIgnoreCase)))
                            {
                                var types = await GetOrganizationTypesAsync();
                                // Replace removes every "C" in the string, not only the prefix, so
                                // "C12" becomes "12".
                                items = items.Select(d => d.Replace("C", "")).ToList();
                                // If the lookup fetch failed and returned null, the property is
                                // left null rather than empty.
                                item.OrganizationType =
                                    types?.Where(d => items.Contains(d.Id)).ToList();
                            }
                            else
                            {
                                var types = await GetOrganizationsAsync();
                                item.Organization =
                                    types?.Where(d => items.Contains(d.Id)).ToList();
                            }
                        }
                    }

                    if (!String.IsNullOrEmpty(criteria.Joblevel))
                    {
                        var items = CustomJsonSerializer.Deserialize<List<string>>(criteria.Joblevel);
                        if (items.Any())
                        {
                            var types = await GetJobLevelsAsync();
                            item.JobLevel = types?.Where(d => items.Contains(d.Id)).ToList();
                        }
                    }

                    if (!String.IsNullOrEmpty(criteria.Jobfamily))
                    {
                        var items = CustomJsonSerializer.Deserialize<List<string>>(criteria.Jobfamily);
                        if (items.Any())
                        {
                            var types = await GetJobFamiliesAsync();
                            item.JobFamily = types?.Where(d => items.Contains(d.Id)).ToList();
                        }
                    }

                    if (!String.IsNullOrEmpty(criteria.RecruitmentType))
                    {
                        var items = CustomJsonSerializer.Deserialize<List<string>>(criteria.RecruitmentType);
                        if (items.Any())
                        {
                            var types = await GetRecruitmentTypesAsync();
                            item.RecruitmentType = types?.Where(d => items.Contains(d.Id)).ToList();
                        }
                    }

                    if (!string.IsNullOrEmpty(criteria.Dutystation))
                    {
                        var ds = await GetDutyStationsAsync();
                        // The duty station is a single id string, not a JSON array. An id with no
                        // match in the cached list leaves DutyStation unset.
                        var duty = ds?.FirstOrDefault(d => d.Id == criteria.Dutystation);
                        if (duty != null)
                            item.DutyStation = duty;
                    }

                    searchParams.Add(item);
                }

                Storage.Criteria = searchParams;
                // Waits for the user's answer to the push prompt, then registers the server id as
                // the OneSignal external user id.
                await OneSignal.Default.PromptForPushNotificationsWithUserResponse();
                await Task.Run(() => OneSignal.Default.SetExternalUserId(serverId));
            }
            catch (Exception)
            {
                if (_debug)
                    throw;
            }
        }

        /// <summary>
        /// Returns the cached organization types, or fetches them for the current Locale and caches
        /// them. An empty cached list counts as missing, so it is fetched again. It returns null on
        /// failure and leaves the cache as it was.
        /// </summary>
        public async Task<List<CheckItem>> GetOrganizationTypesAsync()
        {
            var cache = Storage.OrganizationTypes;
            if (cache != null && cache.Any())
                return cache;
            try
            {
                var dic = new Dictionary<string, string>
                {
                    {"locale", Locale}
                };
                var res =
                    await _client.GetDataAsync<List<CheckItem>>("jobs/GetOrganizationTypes", dic);
                Storage.OrganizationTypes = res;
                return res;
            }
            catch
            {
                if (_debug)
                    throw;
                return null;
            }
        }

        /// <summary>
        /// Same cache-then-fetch rule as GetOrganizationTypesAsync, applied to organizations.
        /// CheckUpdatesAsync clears this cache under the "Org" key.
        /// </summary>
        public async Task<List<CheckItem>> GetOrganizationsAsync()
        {
            var cache = Storage.Organizations;
            if (cache != null && cache.Any())
                return cache;
            try
            {
                var dic = new Dictionary<string, string>
                {
                    {"locale", Locale}
                };
                Storage.Organizations =
                    await _client.GetDataAsync<List<CheckItem>>("jobs/GetOrganizations", dic);
                return Storage.Organizations;
            }
            catch
            {
                if (_debug)
                    throw;
                return null;
            }
        }

        /// <summary>
        /// Same cache-then-fetch rule, for job levels, which are cleared under the "Level" key.
        /// </summary>
        public async Task<List<CheckItem>> GetJobLevelsAsync()
        {
            var cache = Storage.Levels;
            if (cache != null && cache.Any())
                return cache;
            try
            {
                var dic = new Dictionary<string, string>
                {
                    {"locale", Locale}
                };
                Storage.Levels =
                    await _client.GetDataAsync<List<CheckItem>>("jobs/GetLevels", dic);
                return Storage.Levels;
            }
            catch
            {
                if (_debug)
                    throw;
                return null;
            }
        }

        /// <summary>
        /// Same cache-then-fetch rule, for job families, which are cleared under the "Family" key.
        /// </summary>
        public async Task<List<CheckItem>> GetJobFamiliesAsync()
        {
            var cache = Storage.Families;
            if (cache != null && cache.Any())
                return cache;
            try
            {
                var dic = new Dictionary<string, string>
                {
                    {"locale", Locale}
                };
                Storage.Families =
                    await _client.GetDataAsync<List<CheckItem>>("jobs/GetFamilies", dic);
                return Storage.Families;
            }
            catch
            {
                if (_debug)
                    throw;
                return null;
            }
        }

        /// <summary>
        /// Same cache-then-fetch rule, for recruitment types, which are cleared under the
        /// "Recruitment" key.
        /// </summary>
        public async Task<List<CheckItem>> GetRecruitmentTypesAsync()
        {
            var cache = Storage.RecruitmentTypes;
            if (cache != null && cache.Any())
                return cache;
            try
            {
                var dic = new Dictionary<string, string>
                {
                    {"locale", Locale}
                };
                Storage.RecruitmentTypes =
                    await _client.GetDataAsync<List<CheckItem>>("jobs/GetRecruitement", dic);
                return Storage.RecruitmentTypes;
            }
            catch
            {
                if (_debug)
                    throw;
                return null;
            }
        }

        /// <summary>
        /// Same cache-then-fetch rule, for duty stations. These are stored as Cities and cleared
        /// under the "City" key.
        /// </summary>
        public async Task<List<CheckItem>> GetDutyStationsAsync()
        {
            var cache = Storage.Cities;
            if (cache != null && cache.Any())
                return cache;
            try
            {
                var dic = new Dictionary<string, string>
                {
                    {"locale", Locale}
                };
                Storage.Cities =
                    await _client.GetDataAsync<List<CheckItem>>("jobs/GetDutyStations", dic);
                return Storage.Cities;
            }
            catch
            {
                if (_debug)
                    throw;
                return null;
            }
        }

        /// <summary>
        /// Fetches the latest jobs for this user. lastid is sent as the paging position. It returns
        /// null when there is no server id, the request times out or anything fails.
        /// </summary>
        public async Task<JobListResult> GetLatestAsync(long lastid)
        {
            try
            {
                var serverId = await GetOrCreateServerId();
                if (String.IsNullOrEmpty(serverId))
                    return null;

                var dic = new Dictionary<string, string>
                {
                    {"u", serverId},
                    {"lastid", lastid.ToString()},
                    {"locale", Locale}
                };
                var t = _client.GetDataAsync<JobListResult>("jobs/GetLatest", dic);

                await Task.WhenAny(t, Task.Delay(Timeout));
                var res = t.IsCompleted ? t.Result : default;
                if (res == null)
                    return null;
                // Every successful listing also updates the ad and translation flags from the
                // server's answer.
                Storage.ShowAds = res.Showads;
                Storage.CanTranslate = res.CanTranslate;
                return res;
            }
            catch (Exception)
            {
                if (_debug)
                    throw;
                return null;
            }
        }

        /// <summary>
        /// Turns the search parameters into the string fields the search endpoint expects, then
        /// runs the search under the same timeout and flag updates as GetLatestAsync.
        /// </summary>
        public async Task<JobListResult> SearchJobsAsync(long lastId, SearchParams searchparams)
        {
            var title = searchparams.Title;
            var level = "";
            var family = "";
            var recruitmentType = "";
            var dutystation = "";
            // Serializing an empty sequence gives "[]", which is sent as the organization filter
            // when none is chosen.
            var organization = JsonSerializer.Serialize(new List<CheckItem>().Select(d => d.Id));
            if (searchparams.OrganizationType != null && searchparams.OrganizationType.Any())
                organization = JsonSerializer.Serialize(searchparams.OrganizationType.Select(d => "C" + d.Id));
            // When both are set, Organization overwrites the "C"-prefixed OrganizationType list,
            // so only organizations are sent.
            if (searchparams.Organization != null && searchparams.Organization.Any())
                organization = JsonSerializer.Serialize(searchparams.Organization.Select(d => d.Id));
            // A null list is sent as an empty string, but an empty list is sent as "[]".
            // SetCriteriaAsync uses "[]" in both cases.
            if (searchparams.JobLevel != null)
                level = JsonSerializer.Serialize(searchparams.JobLevel.Select(d => d.Id));
            if (searchparams.JobFamily != null)
                family = JsonSerializer.Serialize(searchparams.JobFamily.Select(d => d.Id));
            if (searchparams.RecruitmentType != null)
                recruitmentType = JsonSerializer.Serialize(searchparams.RecruitmentType.Select(d => d.Id));
            if (searchparams.DutyStation != null)
                dutystation = searchparams.DutyStation.Id;

            try
            {
                var serverId = await GetOrCreateServerId();
                if (String.IsNullOrEmpty(serverId))
                    return null;

                // The endpoint expects these short keys, for example "o" for organizations and
                // "ds" for the single duty-station id.
                var dic = new Dictionary<string, string>
                {
                    {"u", serverId},
                    {"lastid", lastId.ToString()},
                    {"t", title},
                    {"o", organization},
                    {"f", family},
                    {"r", recruitmentType},
                    {"l", level},
                    {"ds", dutystation},
                    {"locale", Locale}
                };
                var t = _client.GetDataAsync<JobListResult>("jobs/Search", dic);

                await Task.WhenAny(t, Task.Delay(Timeout));
                var res = t.IsCompleted ? t.Result : default;
                if (res == null)
                    return null;
                Storage.ShowAds = res.Showads;
                Storage.CanTranslate = res.CanTranslate;
                return res;
            }
            catch
            {
                if (_debug)
                    throw;
                return null;
            }
        }

        /// <summary>
        /// Fetches the jobs behind a push notification id. Unlike the other job calls it sends no
        /// user id, so it does not need to register first.
        /// </summary>
        public async Task<List<Job>> GetNewJobsAsync(long lastid, string notificationid)
        {
            try
            {
                var dic = new Dictionary<string, string>
                {
                    {"lastid", lastid.ToString()},
                    {"n", notificationid},
                    {"locale", Locale}
                };
                var t = _client.GetDataAsync<List<Job>>("jobs/GetNotifications", dic);

                await Task.WhenAny(t, Task.Delay(Timeout));
                return t.IsCompleted ? t.Result : null;
            }
            catch
            {
                if (_debug)
                    throw;
                return null;
            }
        }

        /// <summary>
        /// Fetches one job for this user. Only ShowAds is updated from the result; CanTranslate is
        /// not.
        /// </summary>
        public async Task<JobResult> GetJobAsync(string id, bool free = false)
        {
            try
            {
                var serverId = await GetOrCreateServerId();
                if (String.IsNullOrEmpty(serverId))
                    return null;

                var dic = new Dictionary<string, string>
                {
                    {"u", serverId},
                    {"id", id},
                    {"locale", Locale}
                };
                var t = _client.GetDataAsync<JobResult>("jobs/GetJob", dic);

                await Task.WhenAny(t, Task.Delay(Timeout));
                var res = t.IsCompleted ? t.Result : default;
                if (res == null)
                    return null;
                Storage.ShowAds = res.Showads;
                return res;
            }
            catch
            {
                if (_debug)
                    throw;
                return null;
            }
        }

        /// <summary>
        /// Saves one criterion to the server, or deletes it when delete is true, under the id in
        /// criteriaParams.ID. Afterwards it reloads all criteria so Storage.Criteria matches the
        /// server.
        /// </summary>
        public async Task<bool> SetCriteriaAsync(SearchParams criteriaParams, bool delete)
        {
            var serverId = await Storage.GetServerId();
            if (String.IsNullOrEmpty(serverId))
                serverId = await GetServerIdAsync();
            if (String.IsNullOrEmpty(serverId))
                return false;

            var title = criteriaParams.Title ?? "";
            // Each list field defaults to "[]". Organization follows the same override rule as in
            // SearchJobsAsync.
            var level = JsonSerializer.Serialize(new List<CheckItem>().Select(d => d.Id));
            var family = level;
            var recruitmentType = level;
            var dutystation = "";
            var organization = level;
            if (criteriaParams.OrganizationType != null && criteriaParams.OrganizationType.Any())
                organization = JsonSerializer.Serialize(criteriaParams.OrganizationType.Select(d => "C" + d.Id));
            if (criteriaParams.Organization != null && criteriaParams.Organization.Any())
                organization = JsonSerializer.Serialize(criteriaParams.Organization.Select(d => d.Id));
            if (criteriaParams.JobLevel != null)
                level = JsonSerializer.Serialize(criteriaParams.JobLevel.Select(d => d.Id));
            if (criteriaParams.JobFamily != null)
                family = JsonSerializer.Serialize(criteriaParams.JobFamily.Select(d => d.Id));
            if (criteriaParams.RecruitmentType != null)
                recruitmentType = JsonSerializer.Serialize(criteriaParams.RecruitmentType.Select(d => d.Id));
            if (criteriaParams.DutyStation != null)
                dutystation = criteriaParams.DutyStation.Id;

            try
            {
                // A non-numeric server id makes Convert.ToInt64 throw here, and the catch returns
                // false.
                var newitem = new UserCriterion() { userid = Convert.ToInt64(serverId), Title = title, Organization = organization, Jobfamily = family, RecruitmentType = recruitmentType, Joblevel = level, Dutystation = dutystation, delete = delete, Id = criteriaParams.ID, Name = criteriaParams.Name };
                var res =
                    await _client.PostItemAsync<UserCriterion>("User/SetCriteria", newitem);
                // The reload runs whether or not the post succeeded, and it also repeats the push
                // prompt and the external-id step inside GetCriteriaAsync.
                await GetCriteriaAsync();
                return res;
            }
            catch
            {
                if (_debug)
                    throw;
                return false;
            }
        }

        /// <summary>
        /// Returns the cached notifications unless reset is true or the cache is empty. Otherwise
        /// it fetches the server list and merges it with the cache, keeping the cached copy of any
        /// notification the server still has. On failure it returns whatever is in
        /// Storage.Notifications, which may be null.
        /// </summary>
        public async Task<List<TellaTra.Maui.Models.Notification>> GetNotificationsAsync(bool reset = false)
        {
            try
            {
                var memcache = Storage.Notifications;
                if (!reset && memcache != null && memcache.Any()) return memcache;
                var serverId = await Storage.GetServerId();
                if (String.IsNullOrEmpty(serverId))
                    serverId = await GetServerIdAsync();
                var dic = new Dictionary<string, string>
                {
                    {"userid", serverId}
                };
                var notifications =
                    await _client.GetDataAsync<List<TellaTra.Maui.Models.Notification>>("User/GetUserNotifications", dic);
                // Cached entries the server no longer returns are dropped. Server entries already
                // cached are replaced by their cached copies, which go to the end. For example, a
                // cache of {1,2} and a server list of {2,3} give {3,2}, with 2 taken from the
                // cache.
                if (memcache != null && memcache.Any())
                {
                    memcache.RemoveAll(d => notifications.All(i => i.ID != d.ID));
                    notifications.RemoveAll(d => memcache.Any(i => i.ID == d.ID));
                    notifications.AddRange(memcache);
                }

                Storage.Notifications = notifications;
                return Storage.Notifications;
            }
            catch
            {
                if (_debug)
                    throw;
                return Storage.Notifications;
            }
        }
    }
}
