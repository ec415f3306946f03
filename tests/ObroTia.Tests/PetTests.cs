using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ObroTia.Global;
using ObroTia.Utils;
using Plugin.BLE.Abstractions.Exceptions;
using Plugin.BLE.Simulation;
using Xunit;

namespace ObroTia.Tests
{
    /// <summary>Home, pets, the collar and vaccination plans, through the phone stand-in.</summary>
    public class PetTests
    {
        /// <summary>
        /// Incremented with Interlocked, so two IMEIs made in the same tick, even from parallel
        /// tests, still get different suffixes.
        /// </summary>
        static int imeis;
        /// <summary>
        /// Both photo tests rewrite this one shared path with the same bytes before they use it.
        /// </summary>
        static readonly string Photo = Path.Combine(Path.GetTempPath(), "obrotia-pet-photo.jpg");

        /// <summary>A collar IMEI no other test binds.</summary>
        static string NewImei() => "86" + (DateTime.Now.Ticks % 10000000000L).ToString("0000000000") + Interlocked.Increment(ref imeis).ToString("000");

        /// <summary>A pet of that user, made on the server as another phone would have; bound to the collar when imei is given.</summary>
        static string Pet(string phone, string name, string imei = "", string avatar = "")
        {
            // A fresh GUID per pet, so pets from different tests never collide on the server.
            string petID = Guid.NewGuid().ToString();
            Server.Post("api/AddPetInfoV2", new
            {
                PetID = petID, PetName = name, Species = "柯基", Gender = "公", AvatarUrl = avatar, YearsOld = "2", PetHeight = "30",
                PetWeight = "10", Labels = "", CurrentGeoPos = "0|0", DeviceIMEI = imei,
                DeviceSN = imei == "" ? "" : SimulatedCollar.IdFor(imei).ToString(),
                UserID = (string)Server.Get("api/GetUserInfoByPhoneNumber?phoneNumber=" + phone)["UserID"],
            });
            // Returns the PetID the tests use to read the pet back through api/GetPet.
            return petID;
        }

        /// <summary>
        /// Puts the collar IMEI after any extra pairs: WithCollar(imei, ("OBROTIA_COLLAR_BATTERY",
        /// "5")) passes two pairs, the battery first.
        /// </summary>
        static PhoneSession WithCollar(string imei, params (string, string)[] more) =>
            new PhoneSession(more.Append(("OBROTIA_COLLAR_IMEI", imei)).ToArray());

        [Fact]
        public void Home_ShowsTheActivePetAndArticles_AnArticleOpens_MorePagesOlderOnes()
        {
            string number = Server.Register();
            // The avatar "a1" shows below as upload/pet/{petID}/a1.jpg, a URL built from the pet
            // ID and the avatar name plus ".jpg".
            string petID = Pet(number, "豆豆", avatar: "a1");
            using var phone = new PhoneSession();
            string home = phone.Login(number);
            Assert.Contains("lblPetName: \"豆豆\"", home);
            Assert.Contains($"imgPetHead: image http://pet.example/upload/pet/{petID}/a1.jpg", home);
            // The first page of the home screen holds 5 articles.
            Assert.Contains("lvPetEncycList: list of 5", home);

            string detail = phone.Do("row lvPetEncycList 0");
            Assert.StartsWith("== 养宠知识 (EncycDetail)", detail);
            Assert.Contains("lblEncycTitle: \"定期驱虫\"", detail);
            Assert.Contains("体内驱虫一般每三个月一次", detail);

            // The more-articles page first loads 10 rows.
            phone.Run("back", "tap btnMorePetEncyc");
            Assert.Contains("lvPetEncycList: list of 10", phone.Do("wait 2"));
            // Showing the last row asks for the next older ones.
            string more = phone.Do("wait 1");
            // After showing the last row the list grows to 12, and index 11 is the oldest article.
            Assert.Contains("lvPetEncycList: list of 12", more);
            Assert.Contains("[11] btnTitlePic: [image http://pet.petserver.example/upload/petEncyc/encyc12.jpg] | \"宠物的牙齿护理\"", more);
        }

        [Fact]
        public void AddPet_FromHome_WithAGalleryPhoto_IsSavedMadeActiveAndListed()
        {
            File.WriteAllBytes(Photo, new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 0, 0x10, 0x4A, 0x46, 0x49, 0x46, 0, 0xFF, 0xD9 });
            string number = Server.Register();
            using var phone = new PhoneSession(("OBROTIA_GALLERY_PHOTO", Photo));
            // A user with no pet sees the add button on the home page.
            Assert.Contains("btnAddPet: [+添加宠物]", phone.Login(number));

            // Row 9 of the species list and row 1 of the gender list are stored as 柯基 and 母, as
            // checked below.
            phone.Run("tap btnAddPet", "tap PetHeadPic", "tap btnSpecies", "row lvSpeciesList 9", "tap btnGender", "row lvGenderList 1",
                "type entPetName 球球", "type entYearsOld 1", "type entHeight 25", "type entWeight 8", "type entLabels 小短腿");
            // Saving returns to the home page with the new pet already active.
            string home = phone.Do("tap btnSavePetInfo");
            Assert.StartsWith("== 首页 (Home)", home);
            Assert.Contains("lblPetName: \"球球\"", home);
            // The avatar URL holds the pet's 36-character ID and a numeric file name; both are
            // read back from it to check the upload and the server record.
            var photo = Regex.Match(home, @"imgPetHead: image http://pet\.example/upload/pet/([0-9a-f-]{36})/(\d+)\.jpg");
            Assert.True(photo.Success, home);
            string petID = photo.Groups[1].Value;
            // The upload lands under UploadDir/pet/{petID}/{name}.jpg.
            Assert.True(File.Exists(Path.Combine(Server.UploadDir, "pet", petID, photo.Groups[2].Value + ".jpg")));
            var pet = Server.Get("api/GetPet?PetID=" + petID);
            // AvatarUrl stores only the numeric name, not the path or the extension.
            Assert.Equal(("柯基", "母", "1", "25", "8", "小短腿", photo.Groups[2].Value),
                ((string)pet["Species"], (string)pet["Gender"], (string)pet["YearsOld"], (string)pet["PetHeight"], (string)pet["PetWeight"], (string)pet["Labels"], (string)pet["AvatarUrl"]));

            // The new pet is the first row in 我的宠物 and is marked 当前活跃.
            Assert.Matches(@"\[0\] btnMyHead: image \S+ \| \[球球\] \| btnPetNowActive: \[当前活跃\]", phone.Run("tab 4", "tap btnPetList"));
        }

        [Fact]
        public void AddPet_ChecksSpeciesNameAgeHeightAndWeight()
        {
            string number = Server.Register();
            using var phone = new PhoneSession();
            phone.Login(number);
            phone.Do("tap btnAddPet");
            // Each pair holds the input that satisfies one check and the alert expected while that
            // input is still missing. The order is species, name, age, height, weight.
            foreach (var (fill, alert) in new[]
            {
                ("tap btnSpecies|row lvSpeciesList 0", "品种！品种！"), ("type entPetName 毛毛", "怎么能没有名字呢？"),
                ("type entYearsOld 2", "怎么说也得有年龄呀!"), ("type entHeight 30", "别忘了肩高!"), ("type entWeight 9", "别忘了体重!"),
            })
            {
                // Each round taps save, expects the alert (its text begins with a space), then
                // dismisses it and runs the steps of the fill, split on "|", so the next save
                // stops at the next check.
                Assert.Contains($"!! alert: 提示 |  {alert} | [知道了]", phone.Do("tap btnSavePetInfo"));
                phone.Run(fill.Split('|').Prepend("choose 知道了").ToArray());
            }
            // The server lists no pet for the user, so none of the refused saves stored one.
            Assert.Equal("[]", Server.Get("api/GetPetListByUserID?UserID=" + (string)Server.Get("api/GetUserInfoByPhoneNumber?phoneNumber=" + number)["UserID"]).ToString());
        }

        [Fact]
        public void PetList_SetActiveSwitchesThePetAndItsCollar_TheMenuEditsAndDeletes()
        {
            string number = Server.Register(), imei = NewImei();
            Pet(number, "阿黄");
            Pet(number, "小黑", imei);
            // Battery 5 is low enough for the home page to show 电量不足, while 57 in the battery test
            // shows as a percentage.
            using var phone = WithCollar(imei, ("OBROTIA_COLLAR_BATTERY", "5"));
            phone.Login(number);
            string list = phone.Run("tab 4", "tap btnPetList");
            // Both rows offer 设为活跃, and only 小黑 is shown as bound to a device.
            Assert.Matches(@"\[0\] .*\[阿黄\] \| btnSetPetActive: \[设为活跃\]", list);
            Assert.Matches(@"\[1\] .*\[小黑\] \| \[已绑定设备\] \| btnSetPetActive: \[设为活跃\]", list);

            // Tapping 设为活跃 on row 1 turns that row's button into 当前活跃.
            Assert.Matches(@"\[1\] .*\[小黑\] \| \[已绑定设备\] \| btnPetNowActive: \[当前活跃\]", phone.Do("rowtap lvPetList 1 btnSetPetActive"));
            // Home now shows the newly active pet.
            Assert.Contains("lblPetName: \"小黑\"", phone.Run("back", "tab 0"));
            // Its collar is the one Home now reads: 5% is low.
            Assert.Contains("lblBattery: \"电量不足\"", phone.Run("tap btnConnect", "wait 2"));

            // The row menu's 修改该宠物信息 opens the pet's settings page, filled with its current
            // values.
            phone.Run("tab 4", "tap btnPetList", "rowtap lvPetList 0 btnMenu");
            Assert.StartsWith("== 宠物信息 (SettingPetInfo)", phone.Do("choose 修改该宠物信息"));
            Assert.Contains("entPetName: \"阿黄\"", phone.Screen);
            // 删除该宠物 from the same menu leaves one row, without 阿黄.
            phone.Run("back", "rowtap lvPetList 0 btnMenu");
            string left = phone.Do("choose 删除该宠物");
            Assert.Contains("lvPetList: list of 1", left);
            Assert.DoesNotContain("阿黄", left);
        }

        [Fact]
        public void PetList_SetActiveOnAPetDeletedMeanwhile_ListsWhatIsLeft()
        {
            string number = Server.Register();
            Pet(number, "阿黄");
            string gone = Pet(number, "小黑");
            using var phone = new PhoneSession();
            phone.Login(number);
            phone.Run("tab 4", "tap btnPetList");
            // Another phone of the owner deletes it while the list is shown.
            new System.Net.Http.HttpClient().DeleteAsync(Server.Url + "api/DeletePet?ID=" + Server.Get("api/GetPet?PetID=" + gone)["ID"]).Wait();
            // Setting the deleted pet active does not crash; the list reloads and shows the one
            // pet left.
            string list = phone.Do("rowtap lvPetList 1 btnSetPetActive");
            Assert.DoesNotContain("crash", list);
            Assert.Contains("lvPetList: list of 1", list);
        }

        [Fact]
        public void EditPet_ChangesFieldsAndPhoto_SavedAndShownWhenReopened()
        {
            File.WriteAllBytes(Photo, new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 0, 0x10, 0x4A, 0x46, 0x49, 0x46, 0, 0xFF, 0xD9 });
            string number = Server.Register();
            string petID = Pet(number, "花花");
            using var phone = new PhoneSession(("OBROTIA_GALLERY_PHOTO", Photo));
            phone.Login(number);
            // Changes the name and weight, then picks the gallery photo as the new avatar.
            phone.Run("tab 4", "tap btnPetList", "row lvPetList 0", "type entPetName 花卷", "type entWeight 12", "tap PetHeadPic");
            // Saving returns to the pet list.
            Assert.StartsWith("== 我的宠物 (PetList)", phone.Do("tap btnSaveInfo"));

            string again = phone.Do("row lvPetList 0");
            Assert.Contains("entPetName: \"花卷\"", again);
            Assert.Contains("entWeight: \"12\"", again);
            // The new avatar name is read from the server to build the expected image URL and file
            // path.
            string avatar = (string)Server.Get("api/GetPet?PetID=" + petID)["AvatarUrl"];
            Assert.Contains($"PetHeadPic: image http://pet.example/upload/pet/{petID}/{avatar}.jpg", again);
            Assert.True(File.Exists(Path.Combine(Server.UploadDir, "pet", petID, avatar + ".jpg")));
        }

        [Fact]
        public void EditPet_ChecksNameAgeHeightAndWeight()
        {
            string number = Server.Register();
            string petID = Pet(number, "花花");
            using var phone = new PhoneSession();
            phone.Login(number);
            phone.Run("tab 4", "tap btnPetList", "row lvPetList 0");
            foreach (var (field, alert) in new[] { ("entPetName", "怎么能没有名字呢？"), ("entYearsOld", "怎么说也得有年龄呀!"), ("entHeight", "别忘了肩高!"), ("entWeight", "别忘了体重!") })
            {
                // Types a blank value into one field, then saves.
                string screen = phone.Run($"type {field}  ", "tap btnSaveInfo");
                Assert.Contains($"!! alert: 提示 |  {alert} | [知道了]", screen);
                // Refills the field with "3", so the next round reaches the next check.
                phone.Run("choose 知道了", $"type {field} 3");
            }
            // The stored name is unchanged, so no save went through, not even after the last
            // refill, since no save follows it.
            Assert.Equal("花花", (string)Server.Get("api/GetPet?PetID=" + petID)["PetName"]);
        }

        [Fact]
        public void BindCollar_ScanListsIt_TappingReadsAndRegistersAndBindsIt_UnbindRemovesIt()
        {
            string number = Server.Register(), imei = NewImei();
            string petID = Pet(number, "旺旺");
            using var phone = WithCollar(imei);
            phone.Login(number);
            phone.Run("tab 4", "tap btnPetList", "row lvPetList 0");
            // The scan lists the nearby collar by its IMEI.
            Assert.Contains($"[0] \"IMEI: {imei}\"", phone.Do("tap btnScanDevice"));
            // Tapping the row reads the collar, registers it with the device server and binds it
            // to the pet.
            Assert.Contains("!! alert: 提示 | 绑定成功！", phone.Do("row lvDeviceList 0"));
            Assert.Contains($"lblBindDeviceIMEI: [IMEI：{imei}]", phone.Do("choose 知道了"));
            var pet = Server.Get("api/GetPet?PetID=" + petID);
            // The pet now holds the collar's IMEI and the serial number SimulatedCollar.IdFor
            // gives it.
            Assert.Equal((imei, SimulatedCollar.IdFor(imei).ToString()), ((string)pet["DeviceIMEI"], (string)pet["DeviceSN"]));
            // The SIM read over Bluetooth reached the device server.
            Assert.Equal(new SimulatedCollar(imei).Sim, (string)Server.Get("api/GetDeviceSimNum?IMEI=" + imei)["SimNum"]);
            // Back in the list the pet is shown as bound.
            Assert.Contains("[旺旺] | [已绑定设备]", phone.Do("back"));
            // A mode switch on the home page leaves the collar connected.
            phone.Run("back", "tab 0", "tap btnWalkStatus");
            // The mode switch still completes after the binding, with the collar left connected.
            Assert.Contains("lblConnected: \"状态切换成功\"", phone.Do("wait 3"));

            // Unbinding, then dismissing its alert, brings back the scan button.
            phone.Run("tab 4", "tap btnPetList", "row lvPetList 0", "tap btnUnbindDevice");
            Assert.Contains("btnScanDevice: [扫描可连接设备]", phone.Do("choose 知道了"));
            Assert.Equal("", (string)Server.Get("api/GetPet?PetID=" + petID)["DeviceIMEI"]);
            // The scan after the unbind lists the collar again, and it binds again.
            Assert.Contains($"[0] \"IMEI: {imei}\"", phone.Do("tap btnScanDevice"));
            // The collar can be bound again after an unbind.
            Assert.Contains("!! alert: 提示 | 绑定成功！", phone.Do("row lvDeviceList 0"));
            Assert.Contains($"lblBindDeviceIMEI: [IMEI：{imei}]", phone.Do("choose 知道了"));
            Assert.Equal(imei, (string)Server.Get("api/GetPet?PetID=" + petID)["DeviceIMEI"]);
        }

        [Fact]
        public void BindCollar_AlreadyBoundToAnotherPet_IsRefused()
        {
            string imei = NewImei(), number = Server.Register();
            // Another user's pet is bound to this IMEI first.
            Pet(Server.Register(), "别人的狗", imei);
            string petID = Pet(number, "旺旺");
            using var phone = WithCollar(imei);
            phone.Login(number);
            phone.Run("tab 4", "tap btnPetList", "row lvPetList 0", "tap btnScanDevice");
            // The binding is refused, and after the alert the device list stays open.
            Assert.Contains("!! alert: 提示 | 该设备已被绑定到其他宠物", phone.Do("row lvDeviceList 0"));
            Assert.Contains("lblDeviceListTitle: \"可连接设备\"", phone.Do("choose 知道了"));
            // Saving the pet afterwards does not bind the refused collar either.
            phone.Run("tap btnCloseDeviceList", "tap btnSaveInfo");
            // Closing the list and saving leaves the pet unbound.
            Assert.Equal("", (string)Server.Get("api/GetPet?PetID=" + petID)["DeviceIMEI"]);
        }

        /// <summary>The pet deleted on the server, as by another phone of the user.</summary>
        static void DeletePet(string petID) =>
            new System.Net.Http.HttpClient().DeleteAsync(Server.Url + "api/DeletePet?ID=" + (string)Server.Get("api/GetPet?PetID=" + petID)["ID"]).Wait();

        [Fact]
        public void BindCollar_TheDeviceServerOrTheServerFails_SaysSoAndShowsItUnbound()
        {
            string number = Server.Register(), imei = NewImei();
            string petID = Pet(number, "旺旺");
            // The device server URL points at a path under the test server, so registering the
            // collar there fails.
            using (var phone = WithCollar(imei, ("OBROTIA_DEVICE_SERVER_URL", Server.Url + "nowhere/")))
            {
                phone.Login(number);
                phone.Run("tab 4", "tap btnPetList", "row lvPetList 0", "tap btnScanDevice");
                // That failure is reported as 绑定失败, and the pet stays unbound on the server.
                Assert.Contains("!! alert: 提示 | 绑定失败！", phone.Do("row lvDeviceList 0"));
                Assert.Contains("btnScanDevice: [扫描可连接设备]", phone.Do("choose 知道了"));
                Assert.Equal("", (string)Server.Get("api/GetPet?PetID=" + petID)["DeviceIMEI"]);
            }
            // A second session uses the real device server, but the pet is deleted after the scan,
            // so the server's binding fails.
            using (var phone = WithCollar(imei))
            {
                phone.Login(number);
                phone.Run("tab 4", "tap btnPetList", "row lvPetList 0", "tap btnScanDevice");
                DeletePet(petID);
                Assert.Contains("!! alert: 提示 | 绑定失败！", phone.Do("row lvDeviceList 0"));
                // After the alert no bound IMEI is shown.
                Assert.DoesNotContain("lblBindDeviceIMEI", phone.Do("choose 知道了"));
            }
        }

        [Fact]
        public void BindCollar_ACollarThatDoesNotAnswer_IsNotListedOrNotBound()
        {
            string number = Server.Register(), imei = NewImei();
            string petID = Pet(number, "旺旺");
            // No IMEI: the scan ends without it. No SIM number: the binding ends with the collar's alert.
            using (var phone = WithCollar(imei, ("OBROTIA_COLLAR_SILENT", "03")))
            {
                phone.Login(number);
                phone.Run("tab 4", "tap btnPetList", "row lvPetList 0");
                // The first session's scan lists nothing.
                Assert.Contains("lvDeviceList: list of 0", phone.Do("tap btnScanDevice"));
            }
            using (var phone = WithCollar(imei, ("OBROTIA_COLLAR_SILENT", "04")))
            {
                phone.Login(number);
                phone.Run("tab 4", "tap btnPetList", "row lvPetList 0", "tap btnScanDevice");
                // The second session's binding fails with the collar's alert.
                Assert.Contains("!! alert: 提示 | 设备在绑定时开了点小差！", phone.Do("row lvDeviceList 0"));
            }
            // Neither session bound the pet.
            Assert.Equal("", (string)Server.Get("api/GetPet?PetID=" + petID)["DeviceIMEI"]);
        }

        [Fact]
        public void UnbindCollar_ThenSave_StaysUnbound_AnUnbindTheServerRefuses_SaysSo()
        {
            string number = Server.Register(), imei = NewImei();
            // The second pet is bound to a separate fresh IMEI, so unbinding it involves only the
            // server.
            string first = Pet(number, "小黑", imei), second = Pet(number, "花花", NewImei());
            using var phone = new PhoneSession();
            phone.Login(number);
            // Unbinds the first pet, then saves; the save does not bind the collar again.
            phone.Run("tab 4", "tap btnPetList", "row lvPetList 0", "tap btnUnbindDevice", "choose 知道了", "tap btnSaveInfo");
            Assert.Equal("", (string)Server.Get("api/GetPet?PetID=" + first)["DeviceIMEI"]);

            // Opens the second pet, then deletes it on the server, so its unbind is refused.
            phone.Do("row lvPetList 1");
            DeletePet(second);
            Assert.Contains("!! alert: 提示 | 解绑失败！", phone.Do("tap btnUnbindDevice"));
            // After the refusal the unbind button is still shown.
            Assert.Contains("btnUnbindDevice:", phone.Do("choose 知道了"));
        }

        [Fact]
        public void Battery_ShowsTheCollarsLevel()
        {
            string number = Server.Register(), imei = NewImei();
            Pet(number, "小黑", imei);
            using var phone = WithCollar(imei, ("OBROTIA_COLLAR_BATTERY", "57"));
            phone.Login(number);
            // The home page's connect button reads the battery from the collar and shows it as a
            // percentage.
            Assert.Contains("lblBattery: \"57%\"", phone.Run("tap btnConnect", "wait 2"));
        }

        [Fact]
        public void CollarMode_WalkTrackHome_SwitchesTheCollar_AndSetsThePetsLostState()
        {
            string number = Server.Register(), imei = NewImei();
            string petID = Pet(number, "小黑", imei), name = new SimulatedCollar(imei).Name;
            using var phone = WithCollar(imei);
            phone.Login(number);
            // Walk, track and home in turn; only track marks the pet lost on the server.
            foreach (var (button, mode, lost) in new[] { ("btnWalkStatus", "walk, light on", false), ("btnTrackStatus", "track, light on", true), ("btnHomeStatus", "home, light off", false) })
            {
                // Tapping a mode button first shows the in-progress text.
                Assert.Contains("lblConnected: \"正在与设备通讯...\"", phone.Do("tap " + button));
                // The poll says so once the stored mode (Pref CurrDeviceStatus) has changed.
                Assert.Contains("lblConnected: \"状态切换成功\"", phone.Do("wait 3"));
                // The last collar line in the output is the collar's own record of the mode and
                // light it was set to.
                Assert.Equal($"[collar {name}] mode {mode}", Regex.Matches(phone.Output, @"\[collar [^\n]*").Last().Value.TrimEnd());
                Assert.Equal(lost, (bool)Server.Get("api/GetPet?PetID=" + petID)["IsLost"]);
            }
        }

        [Fact]
        public void CollarMode_OutOfRange_GivesUp_ALostStateTheServerDoesNotSave_IsShown()
        {
            string number = Server.Register(), imei = NewImei();
            string petID = Pet(number, "小黑", imei);
            // No collar IMEI is given, so no collar is in range and the switch gives up after the
            // wait.
            using (var phone = new PhoneSession())
            {
                phone.Login(number);
                phone.Do("tap btnWalkStatus");
                string screen = phone.Do("wait 8");
                Assert.Contains("lblConnected: \"状态切换失败\"", screen);
                // After giving up no control is left disabled.
                Assert.DoesNotContain("(disabled)", screen);
            }
            // The collar is in range, but the pet is deleted, so saving the lost state that track
            // mode sets fails and is reported.
            using (var phone = WithCollar(imei))
            {
                phone.Login(number);
                DeletePet(petID);
                Assert.Contains("!! alert: 提示 | 宠物的丢失状态未能更新到服务器", phone.Run("tap btnTrackStatus", "wait 3"));
            }
        }

        [Fact]
        public void Tracks_ShowsTheActivePetsTrackPage_ForYesterdayTodayAndTheDayBefore()
        {
            string number = Server.Register(), imei = NewImei();
            string petID = Pet(number, "小黑", imei);
            // One track point for today, posted as the collar would have.
            Server.Post("api/HistoryTrackPoint", new { PetID = petID, Longitude = "114.31", Latitude = "30.51", DeviceIMEI = imei });
            using var phone = WithCollar(imei);
            phone.Login(number);
            // The expected URL formats the date with ToShortDateString, the same form the page URL
            // uses.
            string Page(int days) => $"webView: web {Server.Url}PetTracks.aspx?AddedTime={DateTime.Today.AddDays(days).ToShortDateString()}&PetID={petID}&V=";
            // btnTrack opens yesterday's page, btnToday today's, btnTodaySub2 the day before
            // yesterday's.
            Assert.Contains(Page(-1), phone.Do("tap btnTrack"));
            Assert.Contains(Page(0), phone.Do("tap btnToday"));
            // The page the WebView shows lists the day's track point.
            string page = Regex.Match(phone.Screen, @"webView: web (\S+)").Groups[1].Value;
            // The page lists each point as longitude|latitude.
            Assert.Contains("<li>114.31|30.51 ", new System.Net.Http.HttpClient().GetStringAsync(page).Result);
            Assert.Contains(Page(-2), phone.Do("tap btnTodaySub2"));
        }

        [Fact]
        public void Vaccination_AddAPlan_ItIsListed_DeleteRemovesIt()
        {
            string number = Server.Register();
            Pet(number, "多多");
            using var phone = new PhoneSession();
            phone.Login(number);
            // With no plans the list shows its empty text.
            Assert.Contains("NoVaccinum: \"您还没有添加过疫苗接种计划\"", phone.Run("tab 4", "tap btnVaccinationRemindStatus"));
            phone.Run("tap btnAddVaccinum", "type entVaccinumName 狂犬疫苗", "pick dpVaccinumDate 2030-03-01", "pick pkPetName 多多");
            string list = phone.Do("tap btnSaveInfo");
            // The plan's date is shown in ToShortDateString form.
            Assert.Contains($"[0] btnVaccinumDate: [{new DateTime(2030, 3, 1).ToShortDateString()}] | btnVaccinumName: [狂犬疫苗] | btnPetName: [多多]", list);
            Assert.Single(Server.Get("api/GetVaccinumListByLoginName?LoginName=" + number));

            // Deleting the only plan brings back the empty text and removes it from the server.
            Assert.Contains("NoVaccinum:", phone.Do("rowtap lvVaccinumList 0 btnDel"));
            Assert.Empty(Server.Get("api/GetVaccinumListByLoginName?LoginName=" + number));
        }

        [Fact]
        public void AddVaccinum_ChecksNameAndPet()
        {
            string number = Server.Register();
            Pet(number, "多多");
            using var phone = new PhoneSession();
            phone.Login(number);
            phone.Run("tab 4", "tap btnVaccinationRemindStatus", "tap btnAddVaccinum");
            // The name is checked first, then the pet; neither refused save stores a plan.
            Assert.Contains("!! alert: 提示 |  还没填写疫苗名称", phone.Do("tap btnSaveInfo"));
            Assert.Contains("!! alert: 提示 |  还没选择宠物", phone.Run("choose 知道了", "type entVaccinumName 狂犬疫苗", "tap btnSaveInfo"));
            Assert.Empty(Server.Get("api/GetVaccinumListByLoginName?LoginName=" + number));
        }
    }

    /// <summary>The app's BleUtils against the collar stand-in, in this process.</summary>
    public class BleUtilsTests
    {
        /// <summary>
        /// Clearing the list under its lock makes the new collar the only one a scan can find.
        /// </summary>
        static SimulatedCollar Near(string imei)
        {
            var collar = new SimulatedCollar(imei);
            lock (CollarSimulator.Collars) { CollarSimulator.Collars.Clear(); CollarSimulator.Collars.Add(collar); }
            return collar;
        }

        [Fact]
        public async Task ScanFindsTheCollar_AndEachQueryReturnsItsValue()
        {
            var collar = Near("860000000000081");
            collar.Battery = 42;
            collar.Version = "V2.3.4";
            collar.MacAddress = "A1B2C3D4E5F6";
            // The scan fills AppGlobalState.PetDogDeviceList with what it found.
            await BleUtils.PrepareBLeForPetDogDevice(300);
            // Exactly one device is found, and it has the collar's Id.
            var device = Assert.Single(AppGlobalState.PetDogDeviceList);
            Assert.Equal(collar.Id, device.Id);

            await BleUtils.ConnectPegDogDevice(device);
            // Each query sets its New* flag and its Curr* value once the collar has answered.
            await BleUtils.GetIMEI();
            await BleUtils.GetSimNumber_1();
            await BleUtils.GetSimNumber_2();
            await BleUtils.GetVersion();
            await BleUtils.GetMacAddress();
            await BleUtils.GetBattery();
            Assert.True(BleUtils.NewIMEI && BleUtils.NewSim_1 && BleUtils.NewSim_2 && BleUtils.NewVersion && BleUtils.NewMacAddress);
            // The SIM arrives in two halves whose concatenation is the collar's SIM; the MAC gains
            // colons every two characters; the battery is the string "42".
            Assert.Equal(("860000000000081", collar.Sim, "V2.3.4", "A1:B2:C3:D4:E5:F6", "42"),
                (BleUtils.CurrIMEI, BleUtils.CurrSIM_1 + BleUtils.CurrSIM_2, BleUtils.CurrVERSION, BleUtils.CurrMACADDRESS, BleUtils.CurrBATTERY));
            await BleUtils.DisconnectPegDogDevice(device);
        }

        [Fact]
        public async Task ModeCommands_SwitchTheCollar()
        {
            var collar = Near("860000000000082");
            // Connects by Id, without a scan first.
            await BleUtils.ConnectPegDogDevice(collar.Id);
            // Each command leaves the collar in the given mode and light state.
            await BleUtils.SetDeviceStatusWalkLightOn();
            Assert.Equal((CollarMode.Walk, true), (collar.Mode, collar.Light));
            await BleUtils.SetDeviceStatusTrackLightOn();
            Assert.Equal((CollarMode.Track, true), (collar.Mode, collar.Light));
            await BleUtils.SetDeviceStatusHomeLightOff();
            Assert.Equal((CollarMode.Home, false), (collar.Mode, collar.Light));
            // Disconnects through AppGlobalState.CurrDevice, the device the connect left there.
            await BleUtils.DisconnectPegDogDevice(AppGlobalState.CurrDevice);
        }

        [Fact]
        public async Task OutOfRange_ScanFindsNothingAndConnectThrows_ALostLinkMakesTheCommandThrow()
        {
            var collar = Near("860000000000083");
            // Out of range the collar is not found by a scan, and connecting to it throws
            // DeviceConnectionException.
            collar.InRange = false;
            await BleUtils.PrepareBLeForPetDogDevice(300);
            Assert.Empty(AppGlobalState.PetDogDeviceList);
            await Assert.ThrowsAsync<DeviceConnectionException>(() => BleUtils.ConnectPegDogDevice(collar.Id));

            collar.InRange = true;
            // Back in range, the connect succeeds.
            await BleUtils.ConnectPegDogDevice(collar.Id);
            bool lost = false;
            // Notes whether a lost-connection event names this collar.
            AppGlobalState.BleAdapter.DeviceConnectionLost += (s, e) => lost |= e.Device.Id == collar.Id;
            // Dropping the link raises the event before the next line runs, so lost is already
            // set.
            collar.DropConnection();
            Assert.True(lost);
            // The callers retry a mode switch on the exception, and a read whose flag stays down.
            await Assert.ThrowsAnyAsync<Exception>(() => BleUtils.SetDeviceStatusWalkLightOn());
            // After the lost link both a mode command and a read throw.
            await Assert.ThrowsAnyAsync<Exception>(() => BleUtils.GetBattery());
            // The failed walk command did not change the collar, which is still in home mode.
            Assert.Equal(CollarMode.Home, collar.Mode);
            // The failed read leaves no battery value.
            Assert.Equal("", BleUtils.CurrBATTERY);
        }
    }
}
