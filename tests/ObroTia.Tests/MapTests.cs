using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using Plugin.BLE.Simulation;
using Xunit;

namespace ObroTia.Tests
{
    /// <summary>The map tab (地图): the walk map and the uploads from the GPS, stealth, tracing a lost pet, the user picked on
    /// the web map, and the user search, through the phone stand-in with the GPS and collar stand-ins.</summary>
    public class MapTests
    {
        static int imeis;
        static readonly HttpClient web = new HttpClient();

        static string NewImei() => "87" + (DateTime.Now.Ticks % 10000000000L).ToString("0000000000") + Interlocked.Increment(ref imeis).ToString("000");

        /// <summary>A GPS track file (lat,lng,accuracy lines) starting at this fix; the test adds lines as the phone moves.</summary>
        static string Gps(string first)
        {
            string file = Path.Combine(Path.GetTempPath(), "obrotia-map-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(file, first + "\n");
            return file;
        }

        /// <summary>The app with the map page's host on the server stand-in, the GPS file and a collar in range.</summary>
        static PhoneSession Open(string gps, string imei = "") =>
            new PhoneSession(("OBROTIA_GPS_FILE", gps), ("OBROTIA_COLLAR_IMEI", imei));

        static string UserID(string phone) => (string)Server.Get("api/GetUserInfoByPhoneNumber?phoneNumber=" + phone)["UserID"];
        static string GeoPos(string phone) => (string)Server.Get("api/GetUserInfoByPhoneNumber?phoneNumber=" + phone)["CurrentGeoPos"];

        /// <summary>A pet of that user, made on the server as another phone would have; bound to the collar when imei is given.</summary>
        static string Pet(string phone, string imei = "")
        {
            string petID = Guid.NewGuid().ToString();
            Server.Post("api/AddPetInfoV2", new
            {
                PetID = petID, PetName = "小黑", AvatarUrl = "", UserID = UserID(phone), DeviceIMEI = imei,
                DeviceSN = imei == "" ? "" : SimulatedCollar.IdFor(imei).ToString(),
            });
            return petID;
        }

        /// <summary>The SMS sent so far to the IoT number that sims.json gives the test collars' SIM.</summary>
        static int Sent() => Server.Get("_sent").Count(s => (string)s["NumSendTo"] == "1440000000001" && (string)s["MsgContent"] == "hello");

        /// <summary>Another user with a name, as another phone would have made.</summary>
        static string Other(string nickName)
        {
            string phone = Server.Register();
            Server.Post("api/SaveUserInfo", new { PhoneNumber = phone, NickName = nickName, Gender = "女", Birthday = "2018-05-01", Labels = "爱狗", LoginName = "" });
            return phone;
        }

        /// <summary>Waits (the app polls and the GPS reports on timers) until the screen shows the text.</summary>
        static string WaitFor(PhoneSession phone, string text)
        {
            for (int i = 0; i < 30 && !phone.Screen.Contains(text); i++) phone.Do("wait 1");
            return phone.Screen;
        }

        [Fact]
        public void WalkMap_ShowsMyPage_UploadsMyAndTheWalkingPetsPosition_AndATrackPointForAMoveOf8To50m()
        {
            string number = Server.Register(), imei = NewImei(), petID = Pet(number, imei), gps = Gps("30.5,114.3,5");
            using var phone = Open(gps, imei);
            phone.Login(number);
            phone.Run("tap btnWalkStatus", "wait 2");
            Assert.Contains($"webView: web {Server.Url}PetWalkMap.aspx?PhoneNumber={number}&V=", phone.Do("tab 2"));
            string start = GeoPos(number);
            Assert.NotEqual("0|0", start);

            // About 11 m north (a track point), 3 m more (too little), 440 m (too far), then the signal is lost.
            File.AppendAllLines(gps, new[] { "30.5001,114.3,5", "30.50013,114.3,5", "30.504,114.3,5", "lost" });
            Assert.Contains("gridPositionTipsBox:", WaitFor(phone, "gridPositionTipsBox:"));
            Assert.NotEqual(start, GeoPos(number));
            Assert.Equal(GeoPos(number), (string)Server.Get("api/GetPet?PetID=" + petID)["CurrentGeoPos"]);
            string tracks = web.GetStringAsync($"{Server.Url}PetTracks.aspx?AddedTime={DateTime.Today:yyyy-MM-dd}&PetID={petID}").Result;
            Assert.Single(Regex.Matches(tracks, "<li>"));
        }

        [Fact]
        public void WalkMap_AfterTheBatteryPageWasOpened_KeepsUploading()
        {
            string number = Server.Register(), gps = Gps("30.6,114.3,5");
            using var phone = Open(gps);
            phone.Login(number);
            string first = GeoPos(number);
            phone.Run("tab 4", "tap btnPositionFrequency", "tap btnNavBack", "tab 2");
            File.AppendAllLines(gps, new[] { "30.601,114.3,5", "lost" });
            Assert.Contains("gridPositionTipsBox:", WaitFor(phone, "gridPositionTipsBox:"));
            Assert.NotEqual(first, GeoPos(number));
        }

        [Fact]
        public void Stealth_ShownAsTheServerHasIt_TogglesItThere()
        {
            string number = Server.Register(), petID = Pet(number);
            Server.Post("api/TogglePetStealthyState", new { PetID = petID, Stealthy = true });
            using var phone = Open(Gps("30.7,114.3,5"));
            phone.Login(number);
            Assert.Contains("gridStealthTipsBox: [宠物位置仅自己可见]", phone.Do("tab 2"));
            Assert.DoesNotContain("gridStealthTipsBox:", phone.Do("tap btnStealth"));
            Assert.False((bool)Server.Get("api/GetPet?PetID=" + petID)["Stealthy"]);
            Assert.Contains("gridStealthTipsBox: [宠物位置仅自己可见]", phone.Do("tap btnStealth"));
            Assert.True((bool)Server.Get("api/GetPet?PetID=" + petID)["Stealthy"]);
        }

        [Fact]
        public void Trace_WithACollar_MarksThePetLost_SmsToTheCollar_OpensTheTracePage_ThenTheCollarCountsAsTracking()
        {
            string number = Server.Register(), imei = NewImei(), petID = Pet(number, imei), gps = Gps("30.8,114.3,5");
            // The collar's SIM as the binding registered it at the vendor's device server; sims.json gives its IoT number.
            Server.Post("app/device/" + imei, new { bleAddr = "C0:11:22:33:44:55", phone = "89860000000000000001", ver = "V1.0.0" });
            int before = Sent();
            using var phone = Open(gps, imei);
            phone.Login(number);
            // On a walk the map uploads the pet's position with mine.
            phone.Run("tap btnWalkStatus", "wait 2", "tab 2");
            Assert.Contains("!! alert: 提示 | 已发送短信请求", phone.Do("tap btnTrace"));
            Assert.Equal(before + 1, Sent());
            Assert.True((bool)Server.Get("api/GetPet?PetID=" + petID)["IsLost"]);
            string trace = phone.Do("choose 知道了");
            Assert.StartsWith("== 追踪 (TracePet) (modal over MainPage)", trace);
            string page = Regex.Match(trace, @"webView: web (\S+)").Groups[1].Value;
            Assert.StartsWith($"{Server.Url}TracePet.aspx?PhoneNumber={number}&PetID={petID}&V=", page);
            Assert.Contains("<h1>小黑</h1><p>IsLost: true</p>", web.GetStringAsync(page).Result);

            // The collar reported after the SMS, so the check counts it as tracking: no longer walking, the pet's position stays.
            phone.Run("tap btnNavBack", "wait 3");
            string mine = GeoPos(number);
            File.AppendAllLines(gps, new[] { "30.801,114.3,5", "lost" });
            WaitFor(phone, "gridPositionTipsBox:");
            Assert.NotEqual(mine, GeoPos(number));
            Assert.NotEqual(GeoPos(number), (string)Server.Get("api/GetPet?PetID=" + petID)["CurrentGeoPos"]);
        }

        [Fact]
        public void Trace_WithoutAPet_Alerts_WithAPetButNoCollar_OffersToMarkItLost()
        {
            string number = Server.Register();
            using var phone = Open(Gps("30.9,114.3,5"));
            phone.Login(number);
            phone.Do("tab 2");
            Assert.Contains("!! alert: 提示 | 您当前还没有设为活跃的宠物，追踪功能无法使用。 | [知道了]", phone.Do("tap btnTrace"));
            phone.Do("choose 知道了");

            string petID = Pet(number);
            phone.Run("tab 0", "tab 2");
            Assert.Contains("[设为丢失] [算了]", phone.Do("tap btnTrace"));
            Assert.Contains("!! alert: 提示 | 已将当前活跃宠物设为丢失。", phone.Do("choose 设为丢失"));
            Assert.True((bool)Server.Get("api/GetPet?PetID=" + petID)["IsLost"]);

            // A pet whose collar the home page stored at login, unbound from 我的宠物: the same offer, and no SMS to the collar.
            string owner = Server.Register(), imei = NewImei();
            Pet(owner, imei);
            Server.Post("app/device/" + imei, new { bleAddr = "C0:11:22:33:44:56", phone = "89860000000000000001", ver = "V1.0.0" });
            int before = Sent();
            using var collarPhone = Open(Gps("30.9,114.3,5"), imei);
            collarPhone.Login(owner);
            collarPhone.Run("tab 4", "tap btnPetList", "row lvPetList 0", "tap btnUnbindDevice", "choose 知道了", "back", "back", "tab 2");
            Assert.Contains("[设为丢失] [算了]", collarPhone.Do("tap btnTrace"));
            Assert.Equal(before, Sent());
        }

        [Fact]
        public void UserPickedOnTheWebMap_OpensTheirProfile_ClosingItClearsTheViewing()
        {
            string number = Server.Register(), other = Other("小红");
            Server.Post("api/UpdateUserFriendList", new { PhoneNumber = number, AddedFriends = other + "|" });
            using var phone = Open(Gps("31.0,114.3,5"));
            phone.Login(number);
            Server.Post("api/UpdateUserGeoPos", new { PhoneNumber = other, CurrentGeoPos = GeoPos(number) });
            string map = phone.Do("tab 2");

            // The user taps 小红 on the web map: the page follows the link (the test fetches the page and the link, as the WebView would).
            string page = Regex.Match(map, @"webView: web (\S+)").Groups[1].Value;
            string Pick()
            {
                string link = Regex.Match(web.GetStringAsync(page).Result, "href=\"([^\"]+)\">小红<").Groups[1].Value;
                web.GetStringAsync(new Uri(new Uri(page), WebUtility.HtmlDecode(link))).Wait();
                return WaitFor(phone, "== 查看用户资料");
            }
            string profile = Pick();
            Assert.StartsWith("== 查看用户资料 (UserInfo) (modal over MainPage)", profile);
            Assert.Contains("lblNickName: [小红]", profile);

            Assert.StartsWith("== 地图 (PetMap)", phone.Do("tap btnNavBack"));
            Assert.Equal("", (string)Server.Get("api/GetCurrentViewUserID?phoneNumber=" + number)["CurrentViewUserID"]);
            Assert.StartsWith("== 地图 (PetMap)", phone.Do("wait 1"));

            // 删除好友 closes the profile the same way, so the next pick opens it again.
            Pick();
            Assert.StartsWith("== 地图 (PetMap)", phone.Do("tap btnDelFriend"));
            Assert.Equal("", (string)Server.Get("api/GetUserInfoByPhoneNumber?phoneNumber=" + number)["AddedFriends"]);
            Assert.Equal("", (string)Server.Get("api/GetCurrentViewUserID?phoneNumber=" + number)["CurrentViewUserID"]);
            Assert.Contains("lblNickName: [小红]", Pick());
        }

        [Fact]
        public void SearchUser_PartOfALoginNameListsTheUser_TappingOpensTheProfile()
        {
            string number = Server.Register(), other = Other("小蓝");
            using var phone = Open(Gps("31.1,114.3,5"));
            phone.Login(number);
            phone.Run("tab 2", "tap btnSearchUser");
            string list = phone.Do("type sbUserLoginName " + other.Substring(3));
            Assert.Contains("lvUserList: list of 1", list);
            Assert.Contains("\"小蓝\"", list);
            // A search that finds no one empties the list.
            Assert.Contains("lvUserList: list of 0", phone.Do("type sbUserLoginName 无此用户"));
            // So does clearing the box.
            phone.Do("type sbUserLoginName " + other.Substring(3));
            Assert.Contains("lvUserList: list of 0", phone.Do("type sbUserLoginName"));
            phone.Do("type sbUserLoginName " + other.Substring(3));
            string profile = phone.Do("row lvUserList 0");
            Assert.StartsWith("== 查看用户资料 (UserInfo) (modal over 查找宠物主 (SearchUser))", profile);
            Assert.Contains("lblNickName: [小蓝]", profile);
        }
    }
}
