/*
 * Tests the friends circle screens of the phone program: the friends and discovery feeds, posting,
 * likes, remarks, the photo viewer, the author's profile, the album and the comment inbox. Other
 * users and their moments, friendships and remarks are posted straight to the server through the
 * helpers at the top. Then one phone session logs in as "me", and the screen's list rows, pulled
 * out by Rows, are compared in order. UntilPast holds a test until the arranged moments are more
 * than a second old before the feed is opened, and wait commands give the phone time to load.
 * Server reads at the end check what the phone sent.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ObroTia.Tests
{
    public class FriendsCircleTests
    {
        // ---- arranging other users' data on the server, as their phones would

        static string NewUser(string nickName)
        {
            // Register sets LoginName to the phone number, so the returned number is also the
            // login name that MomentsOf and the feeds use.
            string number = Server.Register();
            // The nickname is what feed rows show as the author's name.
            Server.Post("api/SaveUserInfo", new { PhoneNumber = number, NickName = nickName });
            return number;
        }

        /// <summary>
        /// AddedFriends puts a "|" after each number; for example, friends a and b give "a|b|".
        /// Only me's list is posted.
        /// </summary>
        static void Befriend(string me, params string[] friends) =>
            Server.Post("api/UpdateUserFriendList", new { PhoneNumber = me, AddedFriends = string.Concat(friends.Select(f => f + "|")) });

        /// <summary>
        /// The lookup is keyed by LoginName, which for users made here equals the phone number.
        /// </summary>
        static JArray MomentsOf(string owner) => (JArray)Server.Get("api/GetMomentsListByLoginName?LoginName=" + owner);

        /// <summary>Posts a moment ("a|b|" names its photos) and returns its MomentsID.</summary>
        static string PostMoment(string owner, string text, string pics = "a|b|")
        {
            // Posted as if from the owner's phone; pics names the photos, and an empty string
            // means none.
            Server.Post("api/AddMoments", new { PhoneNumber = owner, LoginName = owner, MomentsText = text, MomentsPics = pics });
            // The new moment's ID is found by its text, so texts must be unique per owner. First
            // throws if the moment was not stored.
            return (string)MomentsOf(owner).First(m => (string)m["MomentsText"] == text)["MomentsID"];
        }

        /// <summary>
        /// matter is "LikeIt" for a like or "Remark" for a comment in these tests. from and to are
        /// phone numbers, with to being the moment's author.
        /// </summary>
        static void Remark(string from, string to, string momentsID, string matter, string text) =>
            Server.Post("api/AddRemark", new { PhoneNumber = from, MsgContent = text, MsgType = "TIMTextElem", MsgMatter = matter, FromAccount = from, ToAccount = to, MomentsID = momentsID });

        /// <summary>The feed first shows moments older than the login: waits until the owners' moments are.</summary>
        static void UntilPast(params string[] owners)
        {
            // Takes the newest AddedTime across all given owners' moments and sleeps in 100 ms
            // steps until the local clock is 1.2 s past it. If there are no moments at all, Max
            // throws.
            var last = owners.SelectMany(MomentsOf).Max(m => DateTime.Parse((string)m["AddedTime"]));
            while (DateTime.Now < last.AddSeconds(1.2)) Thread.Sleep(100);
        }

        static PhoneSession LoggedIn(string number, params (string, string)[] settings)
        {
            // The caller owns the returned session and must dispose it, as every test does with
            // using.
            var phone = new PhoneSession(settings);
            phone.Login(number);
            return phone;
        }

        /// <summary>The printed rows of the screen's lists, in order.</summary>
        static string[] Rows(string screen) => Regex.Matches(screen, @"^  \[\d+\] (.*)$", RegexOptions.Multiline).Select(m => m.Groups[1].Value).ToArray();

        // ---- 1. friends' feed

        [Fact]
        public void FriendsFeed_MineAndFriends_NewestFirst_ScrollingLoadsOlder_PullingLoadsNewer()
        {
            // The stranger is never befriended, so its moment must stay out of the friends feed.
            string me = NewUser("我"), friend = NewUser("小明"), stranger = NewUser("路人");
            Befriend(me, friend);
            // The feed loads as of when it is opened: moments posted after the app started are in it.
            using var phone = LoggedIn(me);
            // Posted after login but before the others, so it is my oldest moment and lands below
            // the friend's five.
            PostMoment(me, "我的旧动态", "m1|");
            string liked = null;
            // Each friend moment gets two photos; liked ends as the ID of 好友5, the newest.
            for (int i = 1; i <= 5; i++) liked = PostMoment(friend, "好友" + i, $"f{i}a|f{i}b|");
            PostMoment(stranger, "路人动态");
            UntilPast(me, friend, stranger);
            // Both remarks go on 好友5, so its row shows one like by me and a remark count of one.
            Remark(me, friend, liked, "LikeIt", "点了个赞");
            Remark(friend, friend, liked, "Remark", "自己评论");

            // The feed loads on opening; the 1.5 s wait lets the first page arrive before the
            // screen is read.
            string screen = phone.Run("tab 宠友圈", "wait 1.5");
            var rows = Rows(screen);
            // The first load shows only the friend's five moments.
            Assert.Equal(5, rows.Length);
            Assert.Matches(@"^image blank_user\.png \| btnHead: \[\] \| ""小明"" \| ""(今天|昨天) \d\d:\d\d:\d\d"" \| ""好友5"" \| imgMoment: image http://pet\.example/upload/moments/f5a\.jpg \| ""1 / 2"" \| imgbtnRemark: \[image remark\.png\] \| ""1"" \| \[image heart\.png\] \| ""1"" \| btnRemark: \[···\]$", rows[0]);
            // The next moment has no like from me, so its heart is empty with count 0.
            Assert.Contains("imgbtnLikeIt: [image heart_empty.png] | \"0\"", rows[1]);
            // Pulls the friend-moment text out of each row to check newest-first order.
            Assert.Equal(new[] { "好友5", "好友4", "好友3", "好友2", "好友1" }, rows.Select(r => Regex.Match(r, "\"(好友\\d)\"").Groups[1].Value));
            Assert.DoesNotContain("路人动态", screen);

            // The last row appeared: the older ones (mine) come below.
            rows = Rows(phone.Do("wait 0.5"));
            // Half a second later the list has loaded one more row, my older moment, at the
            // bottom.
            Assert.Equal(6, rows.Length);
            Assert.Contains("\"我的旧动态\"", rows[5]);

            PostMoment(friend, "新1");
            PostMoment(friend, "新2");
            // Pulling the list down loads the two moments posted since, on top and newest first,
            // for eight rows in all.
            rows = Rows(phone.Do("refresh lvFriendMomentsList"));
            Assert.Equal(8, rows.Length);
            Assert.Contains("\"新2\"", rows[0]);
            Assert.Contains("\"新1\"", rows[1]);
            Assert.Contains("\"好友5\"", rows[2]);
        }

        // ---- 2. discovery feed

        [Fact]
        public void DiscoveryFeed_ShowsOthersMoments_PullingLoadsNewerOnTop()
        {
            // With no friendship, the stranger's moment may appear only in discovery.
            string me = NewUser("我"), stranger = NewUser("路人");
            using var phone = LoggedIn(me);
            PostMoment(stranger, "路人的猫");
            UntilPast(stranger);

            string screen = phone.Run("tab 宠友圈", "wait 1.5");
            // The friends feed has nothing of mine or of friends, so it shows the empty notice and
            // no loading line.
            Assert.Contains("NoMoments: \"暂无动态\"", screen);
            Assert.DoesNotContain("正在加载新动态", screen);

            // Discovery shows others' moments; the default pics "a|b|" give photo a.jpg with a
            // two-photo counter.
            var rows = Rows(phone.Run("tap btnShowDiscovery", "wait 1.5"));
            Assert.Matches(@"""路人"" \| ""(今天|昨天) [\d:]+"" \| ""路人的猫"" \| image http://pet\.example/upload/moments/a\.jpg \| ""1 / 2""", rows[0]);

            PostMoment(stranger, "路人的狗");
            // Refreshing the discovery list puts the newer moment above the older one.
            rows = Rows(phone.Do("refresh lvDiscoveryMomentsList"));
            Assert.Contains("\"路人的狗\"", rows[0]);
            Assert.Contains("\"路人的猫\"", rows[1]);
        }

        // ---- 3. post a moment

        static readonly string Photo = Path.Combine(Path.GetTempPath(), "obrotia-moment.jpg");

        /// <summary>
        /// Writes a small JPEG to one temp path on each call and returns the environment setting
        /// that makes the phone's gallery offer that file.
        /// </summary>
        static (string, string) Gallery()
        {
            File.WriteAllBytes(Photo, Convert.FromBase64String("/9j/4AAQSkZJRgABAQEASABIAAD/2wBDAP//////////////////////////////////////////////////////////////////////////////////////wgALCAABAAEBAREA/8QAFBABAAAAAAAAAAAAAAAAAAAAAP/aAAgBAQABPxA="));
            return ("OBROTIA_GALLERY_PHOTO", Photo);
        }

        [Fact]
        public void PostMoment_TextAndTwoPhotos_ShowsAtTheTopOfTheFriendsFeed()
        {
            string me = NewUser("我");
            using var phone = LoggedIn(me, Gallery());
            // A new user with no friends starts with an empty feed.
            Assert.Contains("暂无动态", phone.Run("tab 宠友圈", "wait 1.5"));

            Assert.StartsWith("== 发布动态 (AddMoments)", phone.Do("tap imgbtnAddMoments"));
            // Photo slots 1 and 3 each take the gallery file, so the moment has two photos
            // although the slot between them stays empty.
            phone.Run("type edtMomentsText 今天遛狗了", "tap imgbtnPic1", "tap imgbtnPic3");
            // Publishing returns to the feed, which needs a wait before it shows the new moment.
            Assert.StartsWith("== 宠友圈 (FriendsCircle)", phone.Do("tap btnPublish"));
            var rows = Rows(phone.Do("wait 1.5"));

            Assert.Single(rows);
            Assert.Contains("\"今天遛狗了\" | imgMoment: image http://pet.example/upload/moments/", rows[0]);
            Assert.Contains("\"1 / 2\"", rows[0]);
            var moment = MomentsOf(me).Single();
            // MomentsPics keeps a "|" after each name, so splitting, for example, "n1|n2|" gives
            // n1, n2 and a trailing empty string: three parts for two photos.
            var pics = ((string)moment["MomentsPics"]).Split('|');
            Assert.Equal(3, pics.Length);
            // The first name refers to an uploaded file in the server's moments folder.
            Assert.True(File.Exists(Path.Combine(Server.UploadDir, "moments", pics[0] + ".jpg")));
        }

        [Fact]
        public void PostMoment_WithoutText_ThenWithoutPhoto_IsRefused()
        {
            string me = NewUser("我");
            using var phone = LoggedIn(me, Gallery());
            phone.Run("tab 宠友圈", "tap imgbtnAddMoments");

            // Text is checked first, so the no-text alert comes even with no photo chosen.
            Assert.Contains("!! alert: 提示 | 说点什么吧! | [知道了]", phone.Do("tap btnPublish"));
            phone.Run("choose 知道了", "type edtMomentsText 没有照片");
            // With text typed, a moment with no photo is still refused.
            Assert.Contains("!! alert: 提示 | 至少选一张照片吧! | [知道了]", phone.Do("tap btnPublish"));
            Assert.StartsWith("== 发布动态 (AddMoments)", phone.Do("choose 知道了"));
            // Neither refused attempt reached the server.
            Assert.Empty(MomentsOf(me));
        }

        // ---- 4. like

        [Fact]
        public void LikeMoment_ByHeartOrMenu_IsRecordedOnceForTheAuthor()
        {
            string me = NewUser("我"), friend = NewUser("小明");
            Befriend(me, friend);
            // Posted in this order, so newer is row 0 and older is row 1 of the feed.
            string older = PostMoment(friend, "第一条"), newer = PostMoment(friend, "第二条");
            UntilPast(friend);

            using var phone = LoggedIn(me);
            phone.Run("tab 宠友圈", "wait 1.5");
            // The heart on row 0 fills once tapped.
            var rows = Rows(phone.Do("rowtap lvFriendMomentsList 0 imgbtnLikeIt"));
            Assert.Contains("imgbtnLikeIt: [image heart.png]", rows[0]);
            // The menu on row 1 offers like, remark and cancel; choosing like likes the older
            // moment.
            Assert.Contains("!! sheet: 做点什么呢？ | [点个赞] [发表评论] [取消]", phone.Do("rowtap lvFriendMomentsList 1 btnRemark"));
            phone.Do("choose 点个赞");
            // Tapping row 0's heart again must add no record: the server must hold two likes in
            // all, one per moment.
            phone.Do("rowtap lvFriendMomentsList 0 imgbtnLikeIt");

            // GetFriendsComments lists the messages on the friend's moments; only the LikeIt ones
            // are counted.
            var likes = Server.Get("api/GetFriendsComments?LoginName=" + friend).Where(x => (string)x["MsgMatter"] == "LikeIt").ToList();
            Assert.Equal(2, likes.Count);
            Assert.Contains(likes, x => (string)x["MomentsID"] == newer && (string)x["FromAccount"] == me && (string)x["ToAccount"] == friend);
            Assert.Contains(likes, x => (string)x["MomentsID"] == older && (string)x["FromAccount"] == me);
        }

        // ---- 5. remarks

        [Fact]
        public void Remarks_ShowPhotosAndRemarks_ASentRemarkComesLast()
        {
            string me = NewUser("我"), friend = NewUser("小明");
            Befriend(me, friend);
            string id = PostMoment(friend, "看我的猫");
            Remark(friend, friend, id, "Remark", "先说一句");
            UntilPast(friend);

            using var phone = LoggedIn(me);
            phone.Run("tab 宠友圈", "wait 1.5");
            // The remark button opens the remark page, with the moment's photos in a carousel at
            // photo 1 of 2.
            string screen = phone.Do("rowtap lvFriendMomentsList 0 imgbtnRemark");
            Assert.StartsWith("== 评论 (RemarkList)", screen);
            Assert.Contains("cvPics: photo 1 / 2", screen);
            Assert.Contains("\"小明\" | \"今天", Rows(screen).Single());

            phone.Do("type editRemarkToAdd 真可爱");
            // Sending appends my remark after the earlier one and clears the input.
            var rows = Rows(phone.Do("tap btnAddRemark"));
            Assert.Equal(2, rows.Length);
            Assert.Contains("\"先说一句\"", rows[0]);
            Assert.Contains("\"真可爱\"", rows[1]);
            Assert.Contains("editRemarkToAdd: \"\"", phone.Screen);

            // back leaves the remark page; the row menu's remark choice then opens the same page
            // with both remarks.
            phone.Do("back");
            phone.Do("rowtap lvFriendMomentsList 0 btnRemark");
            Assert.Equal(2, Rows(phone.Do("choose 发表评论")).Length);
            // The server's list ends with my remark, sent from the phone.
            Assert.Equal(me, (string)Server.Get("api/GetRemarkListByMomentsID?MomentsID=" + id).Last()["FromAccount"]);
        }

        [Fact]
        public void Remarks_EmptyIsRefused_AMomentTheAuthorDeletedShowsTheNotice()
        {
            string me = NewUser("我"), friend = NewUser("小明");
            Befriend(me, friend);
            string id = PostMoment(friend, "马上删掉");
            UntilPast(friend);

            using var phone = LoggedIn(me);
            phone.Run("tab 宠友圈", "wait 1.5", "rowtap lvFriendMomentsList 0 imgbtnRemark");
            // Sending an empty remark is refused, and dismissing the alert shows the page still
            // has no remarks.
            Assert.Contains("!! alert: 提示 | 评论内容不能为空 | [知道了]", phone.Do("tap btnAddRemark"));
            Assert.Contains("NoRemarks: \"暂无评论\"", phone.Do("choose 知道了"));
            phone.Do("back");
            Assert.Empty(Server.Get("api/GetRemarkListByMomentsID?MomentsID=" + id));

            // DeleteMoment takes the row's ID field, not its MomentsID. Server has only Get and
            // Post, so the DELETE goes through its own HttpClient.
            string rowID = (string)MomentsOf(friend).Single()["ID"];
            new HttpClient().DeleteAsync(Server.Url + "api/DeleteMoment?ID=" + rowID).Wait();
            // The feed on screen is not refreshed, so the row is still there. Opening its remarks
            // now finds the moment gone and shows the deleted notice without the input field.
            string screen = phone.Do("rowtap lvFriendMomentsList 0 imgbtnRemark");
            Assert.Contains("NoMoment: \"很遗憾，内容已被发布者删除\"", screen);
            Assert.DoesNotContain("editRemarkToAdd", screen);
        }

        // ---- 6. photo viewer, 7. author's profile

        [Fact]
        public void TappingAPhoto_OpensTheViewerAtIt()
        {
            string me = NewUser("我"), friend = NewUser("小明");
            Befriend(me, friend);
            // p1 and p2 name the two photos the viewer must step through.
            PostMoment(friend, "两张照片", "p1|p2|");
            UntilPast(friend);

            using var phone = LoggedIn(me);
            phone.Run("tab 宠友圈", "wait 1.5");
            // Tapping the photo opens the viewer at the first one, with its title showing the
            // position.
            string screen = phone.Do("rowtap lvFriendMomentsList 0 imgMoment");
            Assert.StartsWith("== 1 / 2 (PhotoBrowserPage)", screen);
            Assert.Contains("imgPhoto: image http://pet.example/upload/moments/p1.jpg", screen);
            Assert.Contains("upload/moments/p2.jpg", phone.Do("tap btnNext"));
            // btnAction on the viewer returns to the feed.
            Assert.StartsWith("== 宠友圈 (FriendsCircle)", phone.Do("tap btnAction"));
        }

        [Fact]
        public void TappingAnAvatar_OpensTheAuthorsProfile()
        {
            string me = NewUser("我"), friend = NewUser("小明");
            Befriend(me, friend);
            PostMoment(friend, "我是小明");
            UntilPast(friend);

            using var phone = LoggedIn(me);
            phone.Run("tab 宠友圈", "wait 1.5");
            // The avatar button on a row opens the author's profile with their nickname.
            string screen = phone.Do("rowtap lvFriendMomentsList 0 btnHead");
            Assert.StartsWith("== 查看用户资料 (UserInfo)", screen);
            Assert.Contains("lblNickName: [小明]", screen);
        }

        // ---- 8. my album

        [Fact]
        public void MyAlbum_ListsMyMomentsByDate_OpensRemarks_Deletes()
        {
            string me = NewUser("我"), friend = NewUser("小明");
            // first has three photos and the second moment has one; the friend's remark goes on
            // first.
            string first = PostMoment(me, "三张", "x1|x2|x3|");
            PostMoment(me, "一张", "y1|");
            Remark(friend, me, first, "Remark", "好看");

            using var phone = LoggedIn(me);
            // The album opens from the Settings tab.
            var rows = Rows(phone.Run("tab 设置", "tap btnMomentsList"));
            // The day label is built from the AddedTime of my first listed moment on the server.
            var added = DateTime.Parse((string)MomentsOf(me)[0]["AddedTime"]);
            string day = $"btnMonth: [{added.Month}月] | btnDay: [{added.Day}日]";
            Assert.Equal(2, rows.Length);
            // Row 0 is the newer one-photo moment: slot 1 holds y1, and slot 2 has an empty image.
            Assert.StartsWith(day + " | btnMomentsPic1: image http://pet.example/upload/moments/y1.jpg | btnMomentsPic2: image  |", rows[0]);
            Assert.Contains("btnMomentsPic1: image http://pet.example/upload/moments/x1.jpg | btnMomentsPic2: image http://pet.example/upload/moments/x2.jpg | btnMomentsPic3: image http://pet.example/upload/moments/x3.jpg", rows[1]);

            // Row 1's menu offers viewing remarks, deleting and cancel.
            Assert.Contains("!! sheet: 你可以 | [查看评论] [删除该动态] [取消]", phone.Do("rowtap lvPetList 1 btnMenu"));
            string screen = phone.Do("choose 查看评论");
            // Viewing remarks opens the three-photo moment with the friend's single remark.
            Assert.Contains("cvPics: photo 1 / 3", screen);
            Assert.Contains("\"好看\"", Rows(screen).Single());

            phone.Run("back", "rowtap lvPetList 0 btnMenu");
            // Deleting row 0 leaves only the three-photo row, on screen and on the server.
            rows = Rows(phone.Do("choose 删除该动态"));
            Assert.Contains("x1.jpg", rows.Single());
            Assert.Equal("三张", (string)MomentsOf(me).Single()["MomentsText"]);
        }

        [Fact]
        public void MyAlbum_AMomentWithFourOrNoPictures_HasItsRow()
        {
            string me = NewUser("我");
            PostMoment(me, "四张", "z1|z2|z3|z4|");
            // An empty pics string posts a moment with no photo.
            PostMoment(me, "没有照片", "");

            using var phone = LoggedIn(me);
            var rows = Rows(phone.Run("tab 设置", "tap btnMomentsList"));
            Assert.Equal(2, rows.Length);
            // Row 0 is the photo-less moment with empty slots; row 1 shows the first three of its
            // four photos.
            Assert.Contains("btnMomentsPic2: image  | btnMomentsPic3: image  |", rows[0]);
            Assert.Contains("z1.jpg | btnMomentsPic2: image http://pet.example/upload/moments/z2.jpg | btnMomentsPic3: image http://pet.example/upload/moments/z3.jpg", rows[1]);
            // Tapping the row itself opens that moment's remark page.
            Assert.StartsWith("== 评论 (RemarkList)", phone.Do("row lvPetList 1"));
        }

        // ---- 9. comments and likes inbox

        [Fact]
        public void Inbox_ShowsRemarksAndLikesOnMyMoments_TappingOneMarksItReadAndOpensTheMoment()
        {
            string me = NewUser("我"), friend = NewUser("小明");
            string id = PostMoment(me, "求点赞");
            // The friend both likes and remarks on my moment.
            Remark(friend, me, id, "LikeIt", "点了个赞");
            Remark(friend, me, id, "Remark", "赞一个");

            using var phone = LoggedIn(me);
            string screen = phone.Run("tab 消息", "wait 1.5");
            // The inbox entry is found by its title, because the test does not fix its position in
            // the message list.
            int row = Array.FindIndex(Rows(screen), r => r.Contains("\"评论和点赞\""));
            Assert.Contains("小明作了评论", Rows(screen)[row]);

            // Opening the entry lists both messages newest first, each marked new.
            var rows = Rows(phone.Do($"row lvMsgList {row}"));
            Assert.StartsWith("== 评论和点赞 (AllRemark)", phone.Screen);
            Assert.Equal(2, rows.Length);
            Assert.Matches(@"""小明"" \| ""[^""]+"" \| ""赞一个"" \| \[新\]$", rows[0]);
            Assert.Matches(@"""小明"" \| ""[^""]+"" \| ""点了个赞"" \| \[新\]$", rows[1]);

            // Tapping the remark opens its moment's remark page, where only the remark is listed,
            // not the like.
            screen = phone.Do("row lvRemarkList 0");
            Assert.StartsWith("== 评论 (RemarkList)", screen);
            Assert.Contains("\"赞一个\"", Rows(screen).Single());
            // Back on the inbox, the opened remark has lost its new mark while the like keeps it,
            // which the server's unread count of 1 confirms.
            rows = Rows(phone.Do("back"));
            Assert.EndsWith("\"赞一个\"", rows[0]);
            Assert.EndsWith("[新]", rows[1]);
            Assert.Equal(1, (int)Server.Get("api/GetFriendsCommentsSummary?LoginName=" + me)["UnReadCount"]);
        }
    }
}
