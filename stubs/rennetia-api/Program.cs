// Stand-in for the Rennetia backend that the TimeTracking app works against (the real one cannot be had).
// Only the routes that RennetiaApiWrapper, AuthService and ApiAuthenticationStateProvider call, working on the
// users, tasks and notifications of data.json; tokens, working-time entries and read states live in memory.
using System.Globalization;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var config = app.Configuration;
var tokenLifetime = config.GetValue("TokenLifetimeSeconds", 3600);
var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, config["DataFile"] ?? "data.json")))!;
var users = data["users"]!.AsArray().Select(u => u!.AsObject()).ToList();
var accessTokens = new Dictionary<string, (JsonObject User, DateTime ExpiresAt)>();
var refreshTokens = new Dictionary<string, JsonObject>();
var entries = new List<Entry>();
var gate = new object();
const string DateFormat = "yyyy-MM-dd HH:mm:ss";

foreach (var notification in users.SelectMany(u => u["notifications"]!.AsArray()).Select(n => n!.AsObject()))
{
    var date = DateTime.Today.AddDays(-(int)notification["daysAgo"]!).Add(TimeSpan.Parse((string)notification["time"]!));
    notification["notificationDate"] = date.ToString("yyyy-MM-dd");
    notification["notificationDateWithTime"] = date.ToString(DateFormat);
}

IResult TokenError(string description) => Results.BadRequest(new { error = "invalid_grant", error_description = description });

IResult IssueTokens(JsonObject user)
{
    var access = Guid.NewGuid().ToString("N");
    var refresh = Guid.NewGuid().ToString("N");
    accessTokens[access] = (user, DateTime.Now.AddSeconds(tokenLifetime));
    refreshTokens[refresh] = user;
    return Results.Ok(new { access_token = access, token_type = "bearer", expires_in = tokenLifetime, refresh_token = refresh, scope = "user" });
}

JsonObject Authorize(HttpRequest request)
{
    lock (gate)
    {
        var token = request.Query["access_token"].ToString();
        return accessTokens.TryGetValue(token, out var grant) && grant.ExpiresAt > DateTime.Now ? grant.User : null;
    }
}

app.MapPost("/oauth/v2/token", (HttpRequest request) =>
{
    var form = request.Form;
    if (form["client_id"] != config["ClientId"] || form["client_secret"] != config["ClientSecret"])
        return Results.BadRequest(new { error = "invalid_client", error_description = "Unknown client" });
    lock (gate)
    {
        if (form["grant_type"] == "refresh_token")
        {
            return refreshTokens.Remove(form["refresh_token"].ToString(), out var owner)
                ? IssueTokens(owner)
                : TokenError("Invalid refresh token");
        }
        if (string.IsNullOrWhiteSpace(form["username"]) || string.IsNullOrWhiteSpace(form["password"]))
            return TokenError("Username and password are required");
        var user = users.FirstOrDefault(u => string.Equals((string)u["username"], form["username"], StringComparison.OrdinalIgnoreCase)
                                             && (string)u["password"] == form["password"]);
        return user == null ? TokenError("Invalid username and password combination") : IssueTokens(user);
    }
});

app.MapGet("/api/draws", (HttpRequest request) =>
{
    var user = Authorize(request);
    if (user == null) return Results.StatusCode(403);
    lock (gate)
    {
        var tasks = user["tasks"]!.AsArray().Select(t =>
        {
            var task = t!.DeepClone().AsObject();
            var revision = (int)task["revId"]!;
            var own = entries.Where(e => e.UserId == (int)user["id"]! && e.Revision == revision).ToList();
            var running = own.FirstOrDefault(e => e.Finished == 0);
            task["workingTime"] = own.Where(e => e.Finished == 1).Sum(e => e.TimeAmount);
            task["finished"] = running == null ? 1 : 0;
            task["startDateTime"] = running?.Start.ToString("yyyy-MM-ddTHH:mm:ss");
            return task;
        }).ToList();
        return Results.Ok(tasks);
    }
});

app.MapPost("/api/working_time/save", async (HttpRequest request) =>
{
    var user = Authorize(request);
    if (user == null) return Results.StatusCode(403);
    var body = (await JsonNode.ParseAsync(request.Body))?["working_time"];
    if (body == null) return Results.UnprocessableEntity(new { message = "working_time is required" });
    var revision = (int)body["revision"]!;
    var task = user["tasks"]!.AsArray().FirstOrDefault(t => (int)t!["revId"]! == revision);
    if (task == null) return Results.UnprocessableEntity(new { message = $"Revision {revision} is not assigned to this user" });
    var start = DateTime.ParseExact((string)body["startDateTime"]!, DateFormat, CultureInfo.InvariantCulture);
    var stopText = (string)body["stopDateTime"];
    var stop = stopText == null ? start : DateTime.ParseExact(stopText, DateFormat, CultureInfo.InvariantCulture);
    if (stop < start) return Results.UnprocessableEntity(new { message = "stopDateTime is before startDateTime" });
    lock (gate)
    {
        var id = (int?)body["id"];
        var entry = id.HasValue ? entries.FirstOrDefault(e => e.Id == id && e.UserId == (int)user["id"]!) : null;
        if (entry == null)
        {
            entry = new Entry { Id = entries.Count + 1, UserId = (int)user["id"]!, Revision = revision, TaskId = (int)task["id"]! };
            entries.Add(entry);
        }
        entry.Start = start;
        entry.Stop = stop;
        entry.TimeAmount = (int)body["timeAmount"]!;
        entry.Finished = (int)body["finished"]!;
        entry.Status = (int)body["status"]!;
        app.Logger.LogWarning("working time {Id} saved: revision {Revision}, {Start} - {Stop}, finished {Finished}", entry.Id, revision, start, stop, entry.Finished);
        return Results.Ok(new { status = "ok", id = entry.Id });
    }
});

app.MapGet("/api/working_time/fetch", (HttpRequest request, string dateFrom) =>
{
    var user = Authorize(request);
    if (user == null) return Results.StatusCode(403);
    var from = DateTime.ParseExact(dateFrom, "yyyy-MM-dd", CultureInfo.InvariantCulture);
    lock (gate)
    {
        return Results.Ok(entries.Where(e => e.UserId == (int)user["id"]! && e.Start >= from).Select(e => new
        {
            id = e.Id,
            revisionId = e.Revision,
            taskId = e.TaskId,
            timeAmount = e.TimeAmount,
            startDateTime = e.Start.ToString(DateFormat),
            stopDateTime = e.Finished == 1 ? e.Stop.ToString(DateFormat) : null,
            finished = e.Finished,
            status = e.Status
        }).ToList());
    }
});

app.MapGet("/api/working_time/simple-stats", (HttpRequest request) =>
{
    var user = Authorize(request);
    if (user == null) return Results.StatusCode(403);
    var now = DateTime.Now;
    var weekStart = DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek + 6) % 7));
    var monthStart = new DateTime(now.Year, now.Month, 1);
    lock (gate)
    {
        var own = entries.Where(e => e.UserId == (int)user["id"]!).ToList();
        long Seconds(DateTime from, DateTime to) => own.Sum(e =>
        {
            var stop = e.Finished == 1 ? e.Stop : now;
            var overlap = (stop < to ? stop : to) - (e.Start > from ? e.Start : from);
            return overlap > TimeSpan.Zero ? (long)overlap.TotalSeconds : 0;
        });
        var required = (long)(config.GetValue("MonthRequiredHours", 168.0) * 3600);
        var stats = new[] { Seconds(DateTime.Today, now), Seconds(weekStart, now), Seconds(weekStart.AddDays(-7), weekStart), Seconds(monthStart, now), required };
        return Results.Ok(new { workingTimeArray = stats.Select(s => s.ToString(CultureInfo.InvariantCulture)) });
    }
});

app.MapPost("/api/notifications/fetch", (HttpRequest request) =>
{
    var user = Authorize(request);
    if (user == null) return Results.StatusCode(403);
    lock (gate)
    {
        var items = user["notifications"]!.AsArray().Select(n => n!.AsObject()).ToList();
        int Unread(int type) => items.Count(n => (int)n["notificationType"]! == type && (int)n["checked"]! == 0);
        return Results.Ok(new JsonObject
        {
            ["newReminders"] = Unread(200),
            ["newNotifications"] = Unread(100),
            ["total"] = items.Count,
            ["items"] = new JsonArray(items.Select(n => (JsonNode)n.DeepClone()).ToArray())
        });
    }
});

IResult SetChecked(HttpRequest request, int id, int value)
{
    var user = Authorize(request);
    if (user == null) return Results.StatusCode(403);
    lock (gate)
    {
        var notification = user["notifications"]!.AsArray().FirstOrDefault(n => (int)n!["id"]! == id);
        if (notification == null) return Results.NotFound();
        notification["checked"] = value;
        return Results.Ok(new { status = "ok", id });
    }
}

app.MapPost("/api/notifications/check/{id:int}", (HttpRequest request, int id) => SetChecked(request, id, 1));
app.MapPost("/api/notifications/uncheck/{id:int}", (HttpRequest request, int id) => SetChecked(request, id, 0));

app.MapGet("/api/users/profile", (HttpRequest request) =>
{
    var user = Authorize(request);
    if (user == null) return Results.StatusCode(403);
    return Results.Ok(new
    {
        id = (int)user["id"]!,
        avatarUri = $"{request.Scheme}://{request.Host}/avatars/{(int)user["id"]!}.png",
        lastNotificationDate = (string)null,
        language = (string)user["language"],
        locale = (string)user["locale"]
    });
});

app.MapGet("/avatars/{id:int}.png", (int id) => Results.File(Path.Combine(AppContext.BaseDirectory, "avatar.png"), "image/png"));

app.Run();

class Entry
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public int Revision { get; set; }
    public int TaskId { get; set; }
    public DateTime Start { get; set; }
    public DateTime Stop { get; set; }
    public int TimeAmount { get; set; }
    public int Finished { get; set; }
    public int Status { get; set; }
}
