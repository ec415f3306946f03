// Stand-in for the company's server: the records it keeps (in memory for the run), held as JSON objects with the field names the app sends and reads.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

static class Store
{
    public static readonly List<JsonObject> Users = new(), Pets = new(), Moments = new(), Msgs = new(), Vaccinums = new(),
        TrackPoints = new(), Devices = new(), SentSms = new();
    public static JsonArray Encyc = new(), Goods = new();
    public static JsonObject Sims = new();

    static int lastID;
    public static int NextID() => ++lastID;

    // Times go out as "yyyy-MM-dd HH:mm:ss" (local wall clock): whole seconds, as the callers' cursors count them, and a text
    // that DateTime.Parse reads in any culture. The callers' cursors are seconds counted from 1970-01-01 08:00 on that clock.
    public const string TimeFormat = "yyyy-MM-dd HH:mm:ss";
    static readonly DateTime Epoch = new DateTime(1970, 1, 1, 8, 0, 0);

    // Each new record takes the next whole second after now (and after the newest of rows, the records one cursor pages
    // with it), so a cursor taken from "now" or from an earlier record, cut to whole seconds, never hides it from an
    // "after" query; records no cursor pages together do not push each other's times on.
    public static string Stamp(IEnumerable<JsonObject>? rows = null)
    {
        var now = DateTime.Now;
        var s = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second).AddSeconds(1);
        string last = rows?.Select(r => S(r, "AddedTime")).Max() ?? "";
        return (string.CompareOrdinal(s.ToString(TimeFormat), last) > 0 ? s : DateTime.Parse(last).AddSeconds(1)).ToString(TimeFormat);
    }

    // One page of rows by AddedTime from a body {AddedTime (cursor), Count, TimeDirection "before"/"after"}: newest first.
    public static JsonArray Page(IEnumerable<JsonObject> rows, JsonObject b)
    {
        string cursor = Epoch.AddSeconds(long.Parse(S(b, "AddedTime"))).ToString(TimeFormat);
        int count = int.Parse(S(b, "Count"));
        var page = S(b, "TimeDirection") == "after"
            ? rows.Where(r => string.CompareOrdinal(S(r, "AddedTime"), cursor) > 0).OrderBy(r => S(r, "AddedTime")).Take(count).Reverse()
            : rows.Where(r => string.CompareOrdinal(S(r, "AddedTime"), cursor) < 0).OrderByDescending(r => S(r, "AddedTime")).Take(count);
        return Arr(page);
    }

    public static string S(JsonObject? o, string key) => o?[key]?.ToString() ?? "";
    public static bool Is(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    public static JsonObject? UserByPhone(string phone) => Users.FirstOrDefault(u => S(u, "PhoneNumber") == phone);
    public static JsonObject? UserByLoginName(string name) => Users.FirstOrDefault(u => S(u, "LoginName") == name);
    public static JsonObject? UserByID(string id) => Users.FirstOrDefault(u => Is(S(u, "UserID"), id));
    public static JsonObject? PetByPetID(string id) => Pets.FirstOrDefault(p => Is(S(p, "PetID"), id));
    public static string NickNameOf(string account) => S(UserByLoginName(account) ?? UserByPhone(account), "NickName");

    // A record as sent out: a copy without the fields only the server reads.
    public static JsonObject Out(JsonObject r)
    {
        var o = r.DeepClone().AsObject();
        o.Remove("Password");
        o.Remove("HiddenFor");
        return o;
    }
    public static JsonArray Arr(IEnumerable<JsonObject> rows) => new JsonArray(rows.Select(r => (JsonNode)Out(r)).ToArray());
    public static JsonObject Pick(JsonObject r, params string[] keys) => new JsonObject(keys.Select(k => KeyValuePair.Create(k, r[k]?.DeepClone())));

    public static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    public static JsonNode Load(string file) =>
        JsonNode.Parse(File.ReadAllText(file), null, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip })!;
}
