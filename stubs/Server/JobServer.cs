// Stand-in for the app's web API (the production server can't be reached here):
// a minimal API over jobs.json, users, criteria and subscriptions kept in memory.
using System.Text.Json;

namespace TellaTra.Server;

public static class JobServer
{
    public const int PageSize = 20;

    public class Item { public string Id { get; set; } public string Name { get; set; } }
    public class Org : Item { public string FullName { get; set; } public string GroupId { get; set; } }
    public class Translation { public string Title { get; set; } public string Summary { get; set; } }

    public class Job
    {
        public long Id { get; set; }
        public string Title { get; set; }
        public string Summary { get; set; }
        public string OrgId { get; set; }
        public string FamilyId { get; set; }
        public string LevelId { get; set; }
        public string RecruitmentTypeId { get; set; }
        public string DutyStationId { get; set; }
        public DateTime PostedDate { get; set; }
        public DateTime Deadline { get; set; }
        public string JobLink { get; set; }
        public string Target { get; set; }
        public string Source { get; set; }
        public Translation Translation { get; set; }
    }

    public class Data
    {
        public List<Item> OrgTypes { get; set; }
        public List<Org> Orgs { get; set; }
        public List<Item> Families { get; set; }
        public List<Item> Levels { get; set; }
        public List<Item> RecruitmentTypes { get; set; }
        public List<Item> DutyStations { get; set; }
        public Dictionary<string, long> Updates { get; set; }
        public List<Job> Jobs { get; set; }
    }

    public class JobDto
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Summary { get; set; }
        public string Organization { get; set; }
        public string FullOrgName { get; set; }
        public string Dutystation { get; set; }
        public DateTime? Deadline { get; set; }
        public DateTime? PostedDate { get; set; }
        public string JobLink { get; set; }
        public string Target { get; set; }
        public string Level { get; set; }
        public bool Showheader { get; set; }
        public string Source { get; set; }
        public bool IsTranslated { get; set; }
    }

    public class UserDetails
    {
        public JsonElement ID { get; set; }
        public string UUID { get; set; }
        public string Offset { get; set; }
        public string Hub { get; set; }
        public string PNShandle { get; set; }
        public string InstallationId { get; set; }
        public string Locale { get; set; }
    }

    public class Purchase
    {
        public long UserID { get; set; }
        public string OrderId { get; set; }
        public DateTime? TransactionDateUtc { get; set; }
        public DateTime? ExpiryDateUtc { get; set; }
        public string ProductId { get; set; }
        public string PurchaseToken { get; set; }
        public string Payload { get; set; }
        public string UniqueVendorIdentifier { get; set; }
    }

    public class Criterion
    {
        public string Title { get; set; }
        public string Organization { get; set; }
        public string Jobfamily { get; set; }
        public string Recruitmenttype { get; set; }
        public string Joblevel { get; set; }
        public string Dutystation { get; set; }
        public string Name { get; set; }
        public long Id { get; set; }
        public long Userid { get; set; }
        public bool Delete { get; set; }
    }

    public class UserRecord
    {
        public long Id;
        public string Uuid;
        public UserDetails Details;
        public List<Purchase> Subscriptions = new();
    }

    private class StoredCriterion
    {
        public Criterion Value;
        public DateTime SavedUtc;
    }

    private class State
    {
        public readonly object Lock = new();
        public readonly Dictionary<long, UserRecord> Users = new();
        public readonly Dictionary<long, StoredCriterion> Criteria = new();
        public long NextUserId = 1;
        public long NextCriterionId = 1;
    }

    public static void Main(string[] args) => Create(args).Run();

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        var data = LoadData();
        var state = new State();

        bool HasSubscription(string u)
        {
            lock (state.Lock)
                return long.TryParse(u, out var id) && state.Users.TryGetValue(id, out var user) && user.Subscriptions.Count > 0;
        }

        object ListResult(string u, IEnumerable<Job> jobs, string lastid, string locale) =>
            new { canTranslate = true, showads = !HasSubscription(u), content = PageOf(data, jobs, lastid, locale) };

        app.MapGet("/User/GetID", (string id, string offset, string hub) =>
        {
            lock (state.Lock)
            {
                var user = new UserRecord { Id = state.NextUserId++, Uuid = id };
                state.Users[user.Id] = user;
                return Results.Json(new { id = user.Id.ToString(), name = id });
            }
        });

        app.MapPost("/User/UpdateUserDetails", (UserDetails details) =>
        {
            lock (state.Lock)
            {
                if (details == null || !long.TryParse(details.ID.ToString(), out var id) || !state.Users.TryGetValue(id, out var user))
                    return false;
                user.Details = details;
                if (!string.IsNullOrEmpty(details.UUID)) user.Uuid = details.UUID;
                return true;
            }
        });

        app.MapGet("/User/GetSubscriptions", (string id) => HasSubscription(id));

        app.MapPost("/User/UpdateSubscriptions", (Purchase purchase) =>
        {
            lock (state.Lock)
            {
                if (purchase == null || !state.Users.TryGetValue(purchase.UserID, out var user))
                    return false;
                user.Subscriptions.Add(purchase);
                return true;
            }
        });

        app.MapGet("/User/GetDataUpdates", () => data.Updates);

        app.MapGet("/User/GetCriteria", (string id) =>
        {
            lock (state.Lock)
                return UserCriteria(state, id).Select(c => c.Value).ToList();
        });

        app.MapPost("/User/SetCriteria", (Criterion c) =>
        {
            lock (state.Lock)
            {
                if (c == null || !state.Users.ContainsKey(c.Userid))
                    return false;
                var found = state.Criteria.TryGetValue(c.Id, out var existing) && existing.Value.Userid == c.Userid;
                if (c.Delete)
                    return found && state.Criteria.Remove(c.Id);
                if (c.Id != 0 && !found)
                    return false;
                if (c.Id == 0)
                    c.Id = state.NextCriterionId++;
                c.Delete = false;
                state.Criteria[c.Id] = new StoredCriterion { Value = c, SavedUtc = DateTime.UtcNow };
                return true;
            }
        });

        app.MapGet("/User/GetUserNotifications", (string userid) =>
        {
            List<StoredCriterion> criteria;
            lock (state.Lock)
                criteria = UserCriteria(state, userid).ToList();
            return criteria
                .Select(c => new { c, n = data.Jobs.Count(j => Matches(data, j, c.Value)) })
                .Where(x => x.n > 0)
                .Select(x => new { id = x.c.Value.Id, name = x.c.Value.Name, message = $"{x.n} new jobs match {x.c.Value.Name}", sentDate = x.c.SavedUtc })
                .ToList();
        });

        app.MapGet("/jobs/GetOrganizationTypes", () => data.OrgTypes);
        app.MapGet("/jobs/GetOrganizations", () => data.Orgs.Select(o => new { id = o.Id, name = o.Name, groupId = o.GroupId }));
        app.MapGet("/jobs/GetLevels", () => data.Levels);
        app.MapGet("/jobs/GetFamilies", () => data.Families);
        app.MapGet("/jobs/GetRecruitement", () => data.RecruitmentTypes);
        app.MapGet("/jobs/GetDutyStations", () => data.DutyStations);

        app.MapGet("/jobs/GetLatest", (string u, string lastid, string locale) => ListResult(u, data.Jobs, lastid, locale));

        app.MapGet("/jobs/Search", (string u, string lastid, string t, string o, string f, string r, string l, string ds, string locale) =>
            ListResult(u, data.Jobs.Where(j => Matches(data, j, t, o, f, r, l, ds)), lastid, locale));

        app.MapGet("/jobs/GetNotifications", (string lastid, string n, string locale) =>
        {
            Criterion c = null;
            lock (state.Lock)
                if (long.TryParse(n, out var nid) && state.Criteria.TryGetValue(nid, out var sc)) c = sc.Value;
            if (c == null)
                return new List<JobDto>();
            return PageOf(data, data.Jobs.Where(j => Matches(data, j, c)), lastid, locale);
        });

        app.MapGet("/jobs/GetJob", (string u, string id, string locale) =>
        {
            var job = long.TryParse(id, out var jid) ? data.Jobs.FirstOrDefault(j => j.Id == jid) : null;
            if (job == null)
                return Results.NotFound();
            return Results.Json(new { showads = !HasSubscription(u), content = ToDto(data, job, locale, true) });
        });

        return app;
    }

    private static IEnumerable<StoredCriterion> UserCriteria(State state, string userid) =>
        long.TryParse(userid, out var uid)
            ? state.Criteria.Values.Where(c => c.Value.Userid == uid).OrderBy(c => c.Value.Id)
            : Enumerable.Empty<StoredCriterion>();

    private static Data LoadData()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "jobs.json");
        var data = JsonSerializer.Deserialize<Data>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web));
        data.Jobs = data.Jobs.OrderByDescending(j => j.Id).ToList();
        return data;
    }

    private static List<JobDto> PageOf(Data data, IEnumerable<Job> jobs, string lastid, string locale)
    {
        var last = long.TryParse(lastid, out var v) ? v : 0;
        return jobs.Where(j => last <= 0 || j.Id < last).OrderByDescending(j => j.Id).Take(PageSize)
            .Select(j => ToDto(data, j, locale, false)).ToList();
    }

    private static bool Matches(Data data, Job job, Criterion c) =>
        Matches(data, job, c.Title, c.Organization, c.Jobfamily, c.Recruitmenttype, c.Joblevel, c.Dutystation);

    public static bool Matches(Data data, Job job, string title, string orgs, string families, string recruitments, string levels, string dutyStation)
    {
        if (!string.IsNullOrWhiteSpace(title))
        {
            var t = title.Trim();
            if (!job.Title.Contains(t, StringComparison.OrdinalIgnoreCase) &&
                !(job.Translation?.Title?.Contains(t, StringComparison.OrdinalIgnoreCase) ?? false))
                return false;
        }
        var o = ParseIds(orgs);
        if (o.Count > 0)
        {
            var types = o.Where(x => x.StartsWith("C", StringComparison.OrdinalIgnoreCase)).Select(x => x.Substring(1)).ToHashSet();
            var groupId = data.Orgs.FirstOrDefault(x => x.Id == job.OrgId)?.GroupId;
            if (!o.Contains(job.OrgId) && !(groupId != null && types.Contains(groupId)))
                return false;
        }
        return In(families, job.FamilyId) && In(recruitments, job.RecruitmentTypeId) && In(levels, job.LevelId)
            && (string.IsNullOrWhiteSpace(dutyStation) || dutyStation.Trim() == job.DutyStationId);
    }

    private static bool In(string ids, string id)
    {
        var set = ParseIds(ids);
        return set.Count == 0 || set.Contains(id);
    }

    private static HashSet<string> ParseIds(string value) =>
        string.IsNullOrWhiteSpace(value) ? new HashSet<string>() : JsonSerializer.Deserialize<HashSet<string>>(value);

    private static JobDto ToDto(Data data, Job job, string locale, bool full)
    {
        var org = data.Orgs.FirstOrDefault(o => o.Id == job.OrgId);
        var translate = job.Translation != null && locale != null && locale.EndsWith("G", StringComparison.Ordinal);
        return new JobDto
        {
            Id = job.Id.ToString(),
            Title = translate ? job.Translation.Title ?? job.Title : job.Title,
            Summary = full ? (translate ? job.Translation.Summary ?? job.Summary : job.Summary) : null,
            Organization = org?.Name,
            FullOrgName = org?.FullName,
            Dutystation = data.DutyStations.FirstOrDefault(d => d.Id == job.DutyStationId)?.Name,
            Deadline = job.Deadline,
            PostedDate = job.PostedDate,
            JobLink = full ? job.JobLink : null,
            Target = job.Target,
            Level = data.Levels.FirstOrDefault(l => l.Id == job.LevelId)?.Name,
            Showheader = true,
            Source = job.Source,
            IsTranslated = translate
        };
    }
}
