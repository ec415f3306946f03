// Stand-in for the company's server (App.WebAPIURL = .../api/): each endpoint the app's jobs call, the picture uploads, the collar vendor's device server and the SMS to a collar.
// Start: dotnet run --project stubs/PetServer -- --urls http://127.0.0.1:5099
// Settings (environment or --NAME=value): PETSERVER_UPLOAD_DIR (default {temp}/PetServer-upload), PETSERVER_CONTENT (default content.json beside it), PETSERVER_SIMS (default sims.json beside it).
using System.Text.Json.Nodes;
using Microsoft.Extensions.FileProviders;
using static Store;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
string Setting(string name, string fallback) => string.IsNullOrEmpty(app.Configuration[name]) ? fallback : app.Configuration[name]!;
string uploadDir = Path.GetFullPath(Setting("PETSERVER_UPLOAD_DIR", Path.Combine(Path.GetTempPath(), "PetServer-upload")));
Directory.CreateDirectory(uploadDir);
var content = Load(Setting("PETSERVER_CONTENT", Path.Combine(AppContext.BaseDirectory, "content.json")));
Encyc = content["Encyc"]!.AsArray();
Goods = content["Goods"]!.AsArray();
Sims = Load(Setting("PETSERVER_SIMS", Path.Combine(AppContext.BaseDirectory, "sims.json"))).AsObject();

// One request at a time: the records are plain lists.
var gate = new SemaphoreSlim(1);
app.Use(async (context, next) => { await gate.WaitAsync(); try { await next(); } finally { gate.Release(); } });
app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(uploadDir), RequestPath = "/upload" });

var api = app.MapGroup("/api");
IResult Reply(JsonNode? n) => Results.Text(n?.ToJsonString(Json) ?? "null", "application/json; charset=utf-8");
JsonObject Done(bool ok) => new JsonObject { ["IsSuccess"] = ok };
void Post(string name, Func<JsonObject, JsonNode?> f) => api.MapPost(name, (JsonObject b) => Reply(f(b)));
void Get(string name, Func<Func<string, string>, JsonNode?> f) => api.MapGet(name, (HttpRequest r) => Reply(f(k => r.Query[k].ToString())));
// The app sends DELETE as the token "Delete" (methods match regardless of case).
void Delete(string name, List<JsonObject> rows) => api.MapDelete(name,
    (HttpRequest r) => Reply(Done(rows.RemoveAll(x => S(x, "ID") == r.Query["ID"].ToString()) > 0)));
JsonObject Insert(List<JsonObject> rows, JsonObject b, params string[] keys)
{
    var r = Pick(b, keys);
    r["ID"] = NextID();
    rows.Add(r);
    return r;
}

// ---- Users and login (LoginName is the phone number at registration)
Post("UserRegister", b =>
{
    string phone = S(b, "PhoneNumber"), name = b["LoginName"] == null ? phone : S(b, "LoginName");
    if (UserByPhone(phone) != null || UserByLoginName(name) != null) return Done(false);
    string id = Guid.NewGuid().ToString();
    Users.Add(new JsonObject
    {
        ["ID"] = NextID(), ["UserID"] = id, ["ObroTiaUserID"] = id, ["PhoneNumber"] = phone, ["LoginName"] = name,
        ["Password"] = S(b, "Password"), ["NickName"] = "", ["Gender"] = "", ["Birthday"] = DateTime.MinValue.ToString(TimeFormat),
        ["Labels"] = "", ["AvatarUrl"] = "", ["AddedFriends"] = "", ["AddedGroups"] = "",
        ["CurrentGeoPos"] = b["CurrentGeoPos"] == null ? "0|0" : S(b, "CurrentGeoPos"), ["ElectronicFenceRadius"] = "50",
        // The app's own registration sends no LowerPowerMode (off); a user made by another client may come with it on.
        ["LowerPowerMode"] = b["LowerPowerMode"]?.GetValue<bool>() ?? false, ["CurrentViewUserID"] = "", ["SelToID"] = "", ["SelType"] = ""
    });
    return Done(true);
});
Post("UserLogin", b =>
{
    var u = UserByPhone(S(b, "PhoneNumber"));
    if (u == null) return new JsonObject { ["IsSuccess"] = false, ["Reason"] = "该手机号未注册" };
    if (S(u, "Password") != S(b, "Password")) return new JsonObject { ["IsSuccess"] = false, ["Reason"] = "密码错误" };
    var o = Out(u);
    o["IsSuccess"] = true;
    return o;
});
Post("LoginNameExists", b => new JsonObject { ["IsExists"] = UserByLoginName(S(b, "LoginName")) != null });

// Sets the named fields of the user with this PhoneNumber.
JsonObject SetUser(JsonObject b, params string[] keys)
{
    var u = UserByPhone(S(b, "PhoneNumber"));
    if (u == null) return Done(false);
    foreach (var k in keys) if (b[k] != null) u[k] = b[k]!.DeepClone();
    return Done(true);
}
Post("ResetPassword", b => { b["Password"] = S(b, "Pwd"); return SetUser(b, "Password"); });
Post("SaveUserInfo", b =>
{
    // LoginName may be set only while it is empty.
    if (S(UserByPhone(S(b, "PhoneNumber")), "LoginName") != "" || UserByLoginName(S(b, "LoginName")) != null) b.Remove("LoginName");
    return SetUser(b, "NickName", "Gender", "Birthday", "Labels", "LoginName");
});
Post("SaveUserAvatarUrl", b => SetUser(b, "AvatarUrl"));
Post("UpdateUserElectronicFenceRadius", b => SetUser(b, "ElectronicFenceRadius"));
Post("UpdateUserGeoPos", b => SetUser(b, "CurrentGeoPos"));
Post("UpdateUserFriendList", b => SetUser(b, "AddedFriends"));
Post("UpdateSelToID", b => SetUser(b, "SelToID", "SelType"));

JsonNode? UserOrEmpty(JsonObject? u) => u == null ? new JsonArray() : Out(u);
Get("GetUserInfoDetail", q => UserOrEmpty(UserByID(q("UserID"))));
Get("GetUserInfoByPhoneNumber", q => UserOrEmpty(UserByPhone(q("phoneNumber"))));
Get("GetUserByPhoneNumber", q => UserByPhone(q("PhoneNumber")) is { } u ? Out(u) : null);
Get("GetUserByLoginName", q =>
{
    var u = UserByLoginName(q("LoginName"));
    if (u == null) return new JsonObject { ["IsExists"] = false };
    var o = Out(u);
    o["IsExists"] = true;
    return o;
});
Get("GetUserListByLoginName", q => new JsonArray(Users.Where(u => q("LoginName") != "" && S(u, "LoginName").Contains(q("LoginName")))
    .Select(u => (JsonNode)Pick(u, "ID", "ObroTiaUserID", "NickName", "LoginName", "AvatarUrl")).ToArray()));

// The "viewing user" (set by the map web page) and the chat target: per-user session state.
Get("GetCurrentViewUserID", q => new JsonObject { ["CurrentViewUserID"] = S(UserByPhone(q("phoneNumber")), "CurrentViewUserID") });
Get("GetCurrentViewUserIDEmpty", q => SetUser(new JsonObject { ["PhoneNumber"] = q("phoneNumber"), ["CurrentViewUserID"] = "" }, "CurrentViewUserID"));
Get("GetSelToID", q =>
{
    var u = UserByPhone(q("PhoneNumber"));
    return new JsonObject { ["SelToID"] = S(u, "SelToID"), ["SelType"] = S(u, "SelType") };
});
Get("GetSelToIDEmpty", q => SetUser(new JsonObject { ["PhoneNumber"] = q("phoneNumber"), ["SelToID"] = "", ["SelType"] = "" }, "SelToID", "SelType"));

// ---- Pets
string[] petFields = { "PetName", "Species", "Gender", "AvatarUrl", "YearsOld", "PetHeight", "PetWeight", "Labels", "UserID", "CurrentGeoPos", "DeviceIMEI", "DeviceSN", "DeviceStatus" };
JsonObject NewPet(string petID)
{
    var p = new JsonObject { ["ID"] = NextID(), ["PetID"] = petID };
    foreach (var k in petFields) p[k] = "";
    p["Stealthy"] = false;
    p["IsLost"] = false;
    Pets.Add(p);
    return p;
}
JsonObject SetPet(JsonObject? p, JsonObject b, params string[] keys)
{
    if (p == null) return Done(false);
    foreach (var k in keys) if (b[k] != null) p[k] = b[k]!.DeepClone();
    return Done(true);
}
Get("GetPetListByUserID", q => Arr(Pets.Where(p => Is(S(p, "UserID"), q("UserID")))));
Get("GetPet", q => PetByPetID(q("PetID")) is { } p ? Out(p) : null);
Post("IsPetExists", b => new JsonObject { ["PetExists"] = PetByPetID(S(b, "PetID")) != null });
Post("AddPetInfoV2", b => PetByPetID(S(b, "PetID")) != null ? Done(false) : SetPet(NewPet(S(b, "PetID")), b, petFields));
Post("UpdatePetInfo", b => SetPet(PetByPetID(S(b, "PetID")), b, petFields));
// The app stores the avatar before the pet itself is saved, so this makes the pet if it is not there yet.
Post("SavePetAvatarUrl", b => SetPet(PetByPetID(S(b, "PetID")) ?? NewPet(S(b, "PetID")), b, "AvatarUrl"));
Delete("DeletePet", Pets);
Post("TogglePetLostState", b => SetPet(PetByPetID(S(b, "PetID")), b, "IsLost"));
Post("TogglePetStealthyState", b => SetPet(PetByPetID(S(b, "PetID")), b, "Stealthy"));
Post("UpdatePetGeoPos", b => SetPet(PetByPetID(S(b, "PetID")), b, "CurrentGeoPos"));

// ---- Collar: binding, provisioning at the vendor's device server, SMS, track points
Post("IsDeviceBinded", b => new JsonObject { ["IsBinded"] = S(b, "DeviceIMEI") != "" && Pets.Any(p => S(p, "DeviceIMEI") == S(b, "DeviceIMEI")) });
Post("IsDeviceUsed", b => new JsonObject { ["IsUsed"] = Devices.Any(d => S(d, "IMEI") == S(b, "DeviceIMEI")) });
Post("BindPetAndDevice", b =>
{
    // An empty DeviceIMEI unbinds (one caller sends no DeviceSN then).
    if (S(b, "DeviceIMEI") == "") b["DeviceSN"] = "";
    return SetPet(PetByPetID(S(b, "PetID")), b, "DeviceIMEI", "DeviceSN");
});
// The collar vendor's device server (the app calls http://{vendor}/app/device/{IMEI}); its record gives GetDeviceSimNum.
app.MapPost("/app/device/{IMEI}", (string IMEI, HttpRequest r, JsonObject b) =>
{
    Devices.RemoveAll(d => S(d, "IMEI") == IMEI);
    var d = Pick(b, "bleAddr", "phone", "ver");
    d["IMEI"] = IMEI;
    d["Authorization"] = r.Headers.Authorization.ToString();
    d["LastUpdateTime"] = Stamp();
    Devices.Add(d);
    return Reply(d);
});
Get("GetDeviceSimNum", q =>
{
    string sim = S(Devices.FirstOrDefault(d => S(d, "IMEI") == q("IMEI")), "phone");
    return new JsonObject { ["SimNum"] = sim == "" ? "NoSimNum" : sim };
});
// An unknown SIM has no IoT number: "" (SendMsgToDevice then sends nothing).
Get("GetIotNumBySimNum", q => new JsonObject { ["IotNum"] = S(Sims, q("SimNum")) });
Post("SendMsgToDevice", b =>
{
    if (S(b, "NumSendTo") == "") return Done(false);
    var sms = Pick(b, "NumSendTo", "MsgContent");
    sms["SentTime"] = DateTime.Now.ToString(TimeFormat);
    SentSms.Add(sms);
    Console.WriteLine($"SMS to collar {S(sms, "NumSendTo")}: {S(sms, "MsgContent")}");
    // The collar with that IoT number (sims.json: SIM to IoT number) switches to tracking and reports to the device server a moment later.
    string? sim = Sims.FirstOrDefault(x => x.Value?.ToString() == S(b, "NumSendTo")).Key;
    foreach (var d in Devices.Where(d => sim != null && S(d, "phone") == sim)) d["LastUpdateTime"] = DateTime.Now.AddSeconds(2).ToString(TimeFormat);
    return Done(true);
});
Get("GetDeviceByIMEI", q => Devices.FirstOrDefault(d => S(d, "IMEI") == q("IMEI")) is { } d ? Out(d) : null);
// What the server sent to other machines, for the tests to read.
app.MapGet("/_sent", () => Reply(new JsonArray(SentSms.Select(s => (JsonNode)s.DeepClone()).ToArray())));
Post("HistoryTrackPoint", b => { Insert(TrackPoints, b, "PetID", "Longitude", "Latitude", "DeviceIMEI")["AddedTime"] = Stamp(); return Done(true); });

// ---- The web pages the app shows in its WebViews (App.WebURL), plain HTML.
IResult Html(string body) => Results.Content("<html><body>" + body + "</body></html>", "text/html; charset=utf-8");
// Two users are near each other within 2 km of their CurrentGeoPos ("lng|lat").
bool Near(JsonObject a, JsonObject b)
{
    var p = S(a, "CurrentGeoPos").Split('|').Select(x => double.TryParse(x, out var d) ? d : double.NaN).ToArray();
    var q = S(b, "CurrentGeoPos").Split('|').Select(x => double.TryParse(x, out var d) ? d : double.NaN).ToArray();
    if (p.Length != 2 || q.Length != 2) return false;
    double dx = (p[0] - q[0]) * 111320 * Math.Cos(q[1] * Math.PI / 180), dy = (p[1] - q[1]) * 110540;
    return Math.Sqrt(dx * dx + dy * dy) <= 2000;
}
// The walk map, PetWalkMap.aspx?PhoneNumber=: my position and the users near me, each a link. Following one (&View={UserID})
// makes that user the one I view (CurrentViewUserID), which the app's map tab polls for and then opens.
app.MapGet("/PetWalkMap.aspx", (HttpRequest r) =>
{
    string phone = r.Query["PhoneNumber"].ToString();
    var me = UserByPhone(phone);
    if (me == null) return Html("");
    if (r.Query["View"].ToString() != "") me["CurrentViewUserID"] = r.Query["View"].ToString();
    var links = Users.Where(u => u != me && Near(u, me)).Select(u => $"<li><a href=\"PetWalkMap.aspx?PhoneNumber={Uri.EscapeDataString(phone)}&amp;View={S(u, "UserID")}\">"
        + System.Net.WebUtility.HtmlEncode(S(u, "NickName") == "" ? S(u, "LoginName") : S(u, "NickName")) + "</a></li>");
    return Html($"<p>{S(me, "CurrentGeoPos")}</p><ul>{string.Join("", links)}</ul>");
});
// A track point as a list row of the web pages.
string Point(JsonObject t) => $"<li>{S(t, "Longitude")}|{S(t, "Latitude")} {S(t, "AddedTime")}</li>";
// The walk-track page, PetTracks.aspx?AddedTime={date}&PetID=: the pet's track points of that day, oldest first.
app.MapGet("/PetTracks.aspx", (HttpRequest r) =>
{
    string? day = DateTime.TryParse(r.Query["AddedTime"].ToString(), out var d) ? d.ToString("yyyy-MM-dd") : null;
    var points = TrackPoints.Where(t => day != null && Is(S(t, "PetID"), r.Query["PetID"].ToString()) && S(t, "AddedTime").StartsWith(day))
        .Select(Point);
    return Html($"<ol>{string.Join("", points)}</ol>");
});
// The lost-pet trace page, TracePet.aspx?PhoneNumber=&PetID=: the pet's name, its lost state and its last known positions,
// its CurrentGeoPos and then its track points, newest first.
app.MapGet("/TracePet.aspx", (HttpRequest r) =>
{
    var pet = PetByPetID(r.Query["PetID"].ToString());
    if (pet == null) return Html("");
    var points = TrackPoints.Where(t => Is(S(t, "PetID"), S(pet, "PetID"))).OrderByDescending(t => S(t, "AddedTime"))
        .Select(Point);
    return Html($"<h1>{System.Net.WebUtility.HtmlEncode(S(pet, "PetName"))}</h1><p>IsLost: {S(pet, "IsLost")}</p><p>{S(pet, "CurrentGeoPos")}</p><ol>{string.Join("", points)}</ol>");
});

// ---- Moments, remarks and likes (remarks and likes are Msg rows on a MomentsID)
Post("AddMoments", b =>
{
    var m = Insert(Moments, b, "PhoneNumber", "LoginName", "MomentsText", "MomentsPics");
    m["MomentsID"] = Guid.NewGuid().ToString();
    m["AddedTime"] = Stamp(Moments);
    return Done(true);
});
// FriendsList comes as "'a', 'b', 'me'".
Post("FindFriendMomentsList", b =>
{
    var names = S(b, "FriendsList").Split(',').Select(n => n.Trim().Trim('\'')).ToHashSet();
    return Page(Moments.Where(m => names.Contains(S(m, "LoginName"))), b);
});
// The Discovery feed: everyone's moments.
Post("FindDiscoveryMomentsList", b => Page(Moments, b));
Get("GetMomentsListByLoginName", q => Arr(Moments.Where(m => S(m, "LoginName") == q("LoginName")).OrderByDescending(m => S(m, "AddedTime"))));
// A moment that is gone is null.
Get("GetMoment", q => Moments.FirstOrDefault(m => Is(S(m, "MomentsID"), q("MomentsID"))) is { } m ? Out(m) : null);
Get("GetMomentByID", q => Moments.FirstOrDefault(m => S(m, "ID") == q("ID")) is { } m ? Out(m) : null);
Delete("DeleteMoment", Moments);
IEnumerable<JsonObject> OnMoment(string momentsID, string matter) => Msgs.Where(x => Is(S(x, "MomentsID"), momentsID) && S(x, "MsgMatter") == matter);
Post("IsMomentLikeItAlready", b => new JsonObject { ["IsLikeItAlready"] = OnMoment(S(b, "MomentsID"), "LikeIt").Any(x => S(x, "FromAccount") == S(b, "FromAccount")) });
Get("GetRemarksAndLikeItCountByMomentsID", q => new JsonObject
{
    ["RemarkListCount"] = OnMoment(q("MomentsID"), "Remark").Count(), ["LikeItCount"] = OnMoment(q("MomentsID"), "LikeIt").Count()
});
Get("GetRemarkListByMomentsID", q => Arr(OnMoment(q("MomentsID"), "Remark").OrderBy(x => S(x, "AddedTime"))));

// ---- Messages: chat, friend requests, remark and like notices share one Msg record
JsonObject AddMsg(JsonObject b)
{
    var x = Insert(Msgs, b, "PhoneNumber", "MsgContent", "MsgType", "MsgMatter", "FromAccount", "ToAccount", "MomentsID");
    x["MsgID"] = Guid.NewGuid().ToString();
    // After the newest message to or from either account: each list that orders messages (a chat, an inbox) is one account's.
    string[] ends = { S(x, "FromAccount"), S(x, "ToAccount") };
    x["AddedTime"] = Stamp(Msgs.Where(m => ends.Contains(S(m, "FromAccount")) || ends.Contains(S(m, "ToAccount"))));
    x["IsRead"] = false;
    x["HiddenFor"] = "";
    return Done(true);
}
Post("AddMsg", AddMsg);
// A like is recorded once per account and moment (IsMomentLikeItAlready then answers true).
Post("AddRemark", b => S(b, "MsgMatter") == "LikeIt" && OnMoment(S(b, "MomentsID"), "LikeIt").Any(x => S(x, "FromAccount") == S(b, "FromAccount"))
    ? Done(true) : AddMsg(b));
bool Between(JsonObject x, string a, string b) => (S(x, "FromAccount") == a && S(x, "ToAccount") == b) || (S(x, "FromAccount") == b && S(x, "ToAccount") == a);
IEnumerable<JsonObject> Talks(string me) => Msgs.Where(x => (S(x, "FromAccount") == me || S(x, "ToAccount") == me) && S(x, "FromAccount") != S(x, "ToAccount"));
// One row per other account, of chats and remarks (the caller opens either by the row's MsgMatter; friend requests have their
// own summary row): the latest message and how many messages to me are unread; a session I deleted stays out until a new message comes.
Get("GetMsgListWithUnReadCountByLoginNameV4", q =>
{
    string me = q("LoginName");
    var rows = Talks(me).Where(x => !S(x, "HiddenFor").Split('|').Contains(me) && !S(x, "MsgMatter").StartsWith("Friend"))
        .GroupBy(x => S(x, "FromAccount") == me ? S(x, "ToAccount") : S(x, "FromAccount"))
        .Select(g =>
        {
            var o = Out(g.OrderBy(x => S(x, "AddedTime")).Last());
            o["UnReadCount"] = g.Count(x => S(x, "ToAccount") == me && !(bool)x["IsRead"]!);
            return o;
        }).OrderByDescending(o => S(o, "AddedTime"));
    return new JsonArray(rows.Select(o => (JsonNode)o).ToArray());
});
Post("FindChatMsgList", b => Page(Msgs.Where(x => S(x, "MsgMatter") == "ChatC2C" && Between(x, S(b, "FromAccount"), S(b, "ToAccount"))), b));
Post("UpdateMsgRead", b =>
{
    foreach (var x in Msgs.Where(x => S(x, "MsgID") == S(b, "MsgID"))) x["IsRead"] = true;
    return Done(true);
});
Post("UpdateMsgListRead", b =>
{
    foreach (var x in Msgs.Where(x => Between(x, S(b, "FromAccount"), S(b, "ToAccount")) && !S(x, "MsgMatter").StartsWith("Friend"))) x["IsRead"] = true;
    return Done(true);
});
Post("SetChatSessionDeleted", b =>
{
    string me = UserByPhone(S(b, "Oneself")) is { } u ? S(u, "LoginName") : S(b, "Oneself");
    foreach (var x in Talks(me).Where(x => Between(x, me, S(b, "Other")))) x["HiddenFor"] = S(x, "HiddenFor") + me + "|";
    return Done(true);
});
// The friend-request and comment notices: the list holds those I sent or got; the summary counts those sent to me.
string[] requests = { "FriendAdd", "FriendAgree", "FriendDisagree" }, comments = { "Remark", "LikeIt" };
IEnumerable<JsonObject> Notices(string me, string[] matters) =>
    Msgs.Where(x => matters.Contains(S(x, "MsgMatter")) && (S(x, "FromAccount") == me || S(x, "ToAccount") == me)).OrderByDescending(x => S(x, "AddedTime"));
JsonObject Summary(string me, string[] matters, string total, string last, string nick)
{
    var got = Notices(me, matters).Where(x => S(x, "ToAccount") == me && S(x, "FromAccount") != me).ToList();
    var latest = got.FirstOrDefault();
    return new JsonObject
    {
        [total] = got.Count, [last] = S(latest, "AddedTime"), ["UnReadCount"] = got.Count(x => !(bool)x["IsRead"]!),
        [nick] = latest == null ? "" : NickNameOf(S(latest, "FromAccount")), ["MsgMatter"] = S(latest, "MsgMatter")
    };
}
// The list: requests to me and the answers to mine (both sent to me).
Get("GetFriendRequests", q => Arr(Notices(q("LoginName"), requests).Where(x => S(x, "ToAccount") == q("LoginName"))));
Get("GetFriendsComments", q => Arr(Notices(q("LoginName"), comments)));
Get("GetFriendRequestsSummary", q => Summary(q("LoginName"), requests, "TotalRequestsCount", "LastRequestTime", "RequestNickName"));
Get("GetFriendsCommentsSummary", q => Summary(q("LoginName"), comments, "TotalCommentsCount", "LastCommentTime", "CommentNickName"));

// ---- Vaccination plans
Post("AddVaccinum", b =>
{
    var v = Insert(Vaccinums, b, "VaccinumName", "PetName", "PhoneNumber", "LoginName");
    v["VaccinumDate"] = DateTime.Parse(S(b, "VaccinumDate")).ToString(TimeFormat);
    v["AddedTime"] = Stamp();
    return Done(true);
});
Get("GetVaccinumListByLoginName", q => Arr(Vaccinums.Where(v => S(v, "LoginName") == q("LoginName")).OrderBy(v => S(v, "VaccinumDate"))));
Delete("DeleteVaccinum", Vaccinums);

// ---- Encyclopedia and goods (from content.json)
IEnumerable<JsonObject> Articles() => Encyc.Select(e => Pick(e!.AsObject(), "ID", "EncycID", "EncycTitle", "TitlePic", "AddedTime"));
Get("GetRecommendEncycList", q => Arr(Articles().OrderByDescending(e => S(e, "AddedTime")).Take(int.Parse(q("count")))));
Get("GetRecommendGoodsList", q => new JsonArray(Goods.Take(int.Parse(q("count"))).Select(g => g!.DeepClone()).ToArray()));
Post("FindEncycList", b => Page(Articles(), b));
Get("GetEncycDetail", q => Encyc.FirstOrDefault(e => Is(S(e!.AsObject(), "EncycID"), q("EncycID")))?.DeepClone());

// ---- Picture uploads: multipart, a file part with no name and a PicDir field ("user/{UserID}", "pet/{PetID}", "moments"),
// kept as upload/{PicDir}/{file name} and served at /upload/...; the callers do not read the answer.
api.MapPost("UploadHeadPic", async (HttpRequest r) =>
{
    var form = await r.ReadFormAsync();
    string dir = Path.Combine(uploadDir, form["PicDir"].ToString());
    Directory.CreateDirectory(dir);
    foreach (var file in form.Files)
    {
        using var stream = File.Create(Path.Combine(dir, Path.GetFileName(file.FileName)));
        await file.CopyToAsync(stream);
    }
    return Reply(Done(form.Files.Count > 0));
});

app.Run();
