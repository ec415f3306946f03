/*
 * Drives the messages tab and the friend features end to end. Each test first builds server state
 * through its API, as another user's phone would: users, messages and friend lists. It then logs a
 * phone session in, plays taps, typing and waits on it, and checks both the rendered screen text
 * and what the server returns afterwards. User registers and names an account, Send posts a chat
 * message or a friend request, Befriend writes both friend lists, and Friends reads one list back
 * as a "|"-terminated string. The waits give the app time to load or poll before the screen is
 * read.
 */
using System;
using System.Linq;
using Xunit;

namespace ObroTia.Tests
{
    /// <summary>
    /// Holds no shared fields; each test starts from its own Server.Register calls rather than a
    /// common account.
    /// </summary>
    public class MessagesTests
    {
        // A user registered on the server with a nickname, as another phone would have done.
        static string User(string nickName, string birthday = "2000-01-01")
        {
            // The returned phone number is what the other helpers and the tests use as the login
            // name and as the From/To account.
            string phone = Server.Register();
            // The birthday is a parameter so the friend-list test can control the age the profile
            // shows; the default is used everywhere else.
            Server.Post("api/SaveUserInfo", new { PhoneNumber = phone, NickName = nickName, Gender = "男", Birthday = birthday, Labels = "" });
            return phone;
        }

        // What another user's phone posts: a chat message or a friend request (LoginName is the phone number).
        static void Send(string from, string to, string matter, string text = "") => Server.Post("api/AddMsg", new
        {
            PhoneNumber = from, MsgContent = text, MsgType = "TIMTextElem", MsgMatter = matter, FromAccount = from, ToAccount = to, MomentsID = Guid.Empty
        });

        /// <summary>
        /// Friends are stored on each user, so both posts are needed for each side to list the
        /// other.
        /// </summary>
        static void Befriend(string a, string b)
        {
            // AddedFriends is a list of phone numbers, each ended by "|", so a single friend is
            // "number|", the exact string later asserts compare against.
            Server.Post("api/UpdateUserFriendList", new { PhoneNumber = a, AddedFriends = b + "|" });
            Server.Post("api/UpdateUserFriendList", new { PhoneNumber = b, AddedFriends = a + "|" });
        }

        /// <summary>
        /// Returns the raw stored string: "" means no friends, which is what the delete and refusal
        /// tests expect.
        /// </summary>
        static string Friends(string phone) => (string)Server.Get("api/GetUserInfoByPhoneNumber?phoneNumber=" + phone)["AddedFriends"];

        [Fact]
        public void MessageList_ShowsFriendRequestsWithNoConversation_ThenAConversationRow_SwipeDeleteRemovesIt()
        {
            // A FriendAdd message alone opens no conversation, so the list shows only the
            // friend-request row, with an unread count of 1.
            string me = Server.Register(), other = User("小明");
            Send(other, me, "FriendAdd");
            using var phone = new PhoneSession();
            phone.Login(me);
            // The wait gives the list time to load after switching to the messages tab.
            string screen = phone.Run("tab 1", "wait 1");
            Assert.Contains("lvMsgList: list of 1", screen);
            Assert.Contains("\"好友请求\"", screen);
            Assert.Contains("\"小明想加你为好友\" | [1]", screen);

            // A chat message from the same sender adds a conversation row, which only appears
            // after the list is refreshed.
            Send(other, me, "ChatC2C", "你好");
            screen = phone.Do("refresh lvMsgList");
            // A conversation row shows the sender's nickname and a time prefixed with 今天 for a
            // message sent today.
            Assert.Contains("[0] btnMyHead: image blank_user.png | \"小明\" | \"今天 ", screen);
            Assert.Contains("\"你好\" | [1]", screen);

            // The swipe menu's 删除 on row 0 removes the conversation; the friend-request row stays,
            // so the count is still 1.
            screen = phone.Do("menu lvMsgList 0 删除");
            Assert.Contains("lvMsgList: list of 1", screen);
            Assert.DoesNotContain("你好", screen);
            // The server's conversation list is also empty, so the delete reached the server and
            // not only the screen.
            Assert.Empty(Server.Get("api/GetMsgListWithUnReadCountByLoginNameV4?LoginName=" + me));
        }

        [Fact]
        public void Chat_FromTheList_LoadsSendsAndPolls_MarksReadAndRefreshesTheListOnLeaving()
        {
            string me = Server.Register(), other = User("小明");
            Send(other, me, "ChatC2C", "在吗");
            using var phone = new PhoneSession();
            phone.Login(me);
            phone.Run("tab 1", "wait 1");
            // The only conversation is row 0; the wait lets the chat load its history before the
            // screen is read.
            string screen = phone.Run("row lvMsgList 0", "wait 2");
            Assert.StartsWith("== 对话 (ChatC2C)", screen);
            Assert.Contains("lblTitle: \"小明\"", screen);
            Assert.Matches(@"btnToAccountMyHead: image blank_user.png \| ""今天 \d\d:\d\d:\d\d"" \| ""在吗""", screen);
            // Opening the chat has already marked it read on the server: the unread count is 0.
            Assert.Equal(0, (int)Server.Get("api/GetMsgListWithUnReadCountByLoginNameV4?LoginName=" + me)[0]["UnReadCount"]);

            // Posted after the chat opened, this message appears only through the chat's polling,
            // hence the wait.
            Send(other, me, "ChatC2C", "还在吗");
            Assert.Contains("\"还在吗\"", phone.Do("wait 2"));

            // My own message is shown with the sender's head button, and the entry box is cleared
            // after a send.
            screen = phone.Run("type editMsgToSend 在的", "tap btnSendMsg");
            Assert.Contains("btnFromAccountMyHead: image blank_user.png | \"今天 ", screen);
            Assert.Contains("\"在的\"", screen);
            Assert.Contains("editMsgToSend: \"\"", screen);

            // Leaving the chat refreshes the list, whose row now shows the last text, the one just
            // sent.
            screen = phone.Run("back", "wait 2");
            Assert.Contains("[0] btnMyHead: image blank_user.png | \"小明\" | \"今天 ", screen);
            Assert.Contains("\"在的\"", screen);
        }

        [Fact]
        public void Chat_WithAnAccountThatHasNoProfile_IsListedAndOpens()
        {
            // NewPhoneNumber gives a number that is never registered, so the sender has no profile
            // or nickname.
            string me = Server.Register(), unknown = Server.NewPhoneNumber();
            Send(unknown, me, "ChatC2C", "在吗");
            using var phone = new PhoneSession();
            phone.Login(me);
            string screen = phone.Run("tab 1", "wait 1");
            Assert.Contains("\"在吗\" | [1]", screen);
            screen = phone.Run("row lvMsgList 0", "wait 2");
            Assert.StartsWith("== 对话 (ChatC2C)", screen);
            Assert.Contains("btnToAccountMyHead: image blank_user.png | \"今天 ", screen);
            // The app's output must not report a crash while it lists and opens a chat with that
            // account.
            Assert.DoesNotContain("crash", phone.Output);
        }

        [Fact]
        public void Chat_FromAFriendsProfile_RefusesAnEmptyMessage()
        {
            string me = Server.Register(), other = User("小明");
            Befriend(me, other);
            using var phone = new PhoneSession();
            phone.Login(me);
            // Path to a chat from a profile: the 我 tab, the friend list, the friend's profile,
            // then its send-message button.
            string screen = phone.Run("tab 4", "tap btnFriendList", "row lvFriendList 0", "tap btnSendMsg", "wait 1");
            Assert.Contains("lblTitle: \"小明\"", screen);

            // Tapping send with an empty box gives an alert, and the server query below shows that
            // no message between the two was stored.
            screen = phone.Do("tap btnSendMsg");
            Assert.Contains("!! alert: 提示 | 发送内容不能为空 | [知道了]", screen);
            phone.Do("choose 知道了");
            Assert.Empty(Server.Post("api/FindChatMsgList", new { FromAccount = me, ToAccount = other, AddedTime = "4000000000", Count = 10, TimeDirection = "before" }));
        }

        [Fact]
        public void FriendRequest_SentFromAProfile_AgreedMakesFriendsOnBothSides_TheRequesterSeesTheAnswer()
        {
            // Both accounts get nicknames, so the request and the answer can be checked by name.
            string me = User("阿花"), requester = User("小明");
            using var theirs = new PhoneSession();
            theirs.Login(requester);
            // The requester's phone finds me by searching for my phone number, opens my profile
            // and sends the friend request.
            string screen = theirs.Run("tab 2", "wait 1", "tap btnSearchUser", $"type sbUserLoginName {me}", "row lvUserList 0", "tap btnAddFriend");
            Assert.Contains("!! alert: 已发送请求", screen);
            // Dismisses the alert, then backs out of the profile and the search page.
            theirs.Run("choose 知道了", "tap btnNavBack", "tap btnNavBack");

            // My session is disposed before the requester's phone is checked again.
            using (var phone = new PhoneSession())
            {
                phone.Login(me);
                // Row 0 of my message list is the friend-request row; opening it shows the list of
                // requests.
                phone.Run("tab 1", "wait 1", "row lvMsgList 0");
                screen = phone.Do("row lvRemarkList 0");
                Assert.StartsWith("== 好友请求 (FriendRequest)", screen);
                Assert.Contains("lblNickName: \"小明\"", screen);
                Assert.Contains("!! alert: 已同意", phone.Do("tap btnAgree"));
                phone.Do("choose 知道了");
            }
            // After agreeing, each user's friend list holds exactly the other.
            Assert.Equal(requester + "|", Friends(me));
            Assert.Equal(me + "|", Friends(requester));

            // The requester gets an answer message whose text is built from my nickname.
            screen = theirs.Run("tab 1", "wait 1");
            Assert.Contains("\"阿花通过了你的加好友请求\"", screen);
            screen = theirs.Do("row lvMsgList 0");
            Assert.Contains("\"阿花\" | \"今天 ", screen);
            // In the requester's request list the answer is marked [新].
            Assert.Contains("\"通过了你的加好友请求\" | [新]", screen);
        }

        [Fact]
        public void FriendRequest_Disagree_SendsTheRefusalAndAddsNoFriend()
        {
            string me = Server.Register(), requester = User("小明");
            Send(requester, me, "FriendAdd");
            using var phone = new PhoneSession();
            phone.Login(me);
            // After 拒绝 the app returns to the page listing all friend requests.
            string screen = phone.Run("tab 1", "wait 1", "row lvMsgList 0", "row lvRemarkList 0", "tap btnDisagree");
            Assert.StartsWith("== 好友请求 (AllFriendRequest)", screen);

            // The refusal is exactly one message from me to the requester, with MsgMatter
            // FriendDisagree.
            var answers = Server.Get("api/GetFriendRequests?LoginName=" + requester);
            Assert.Equal("FriendDisagree", (string)answers.Single()["MsgMatter"]);
            Assert.Equal(me, (string)answers.Single()["FromAccount"]);
            // Neither friend list changed.
            Assert.Equal("", Friends(me));
            Assert.Equal("", Friends(requester));
        }

        [Fact]
        public void FriendList_ShowsMyFriends_TapOpensTheProfile_DeleteRemovesThem()
        {
            // Born 20 years before tomorrow: 19 until the birthday comes.
            string me = Server.Register(), friend = User("小明", DateTime.Today.AddDays(1).AddYears(-20).ToString("yyyy-MM-dd"));
            // The friend's birthday is tomorrow's date twenty years back, so the age shown below
            // is 19.
            Befriend(me, friend);
            using var phone = new PhoneSession();
            phone.Login(me);
            string screen = phone.Run("tab 4", "tap btnFriendList");
            Assert.Contains("lvFriendList: list of 1", screen);
            // Each friend row shows the nickname and a ··· button that opens the action sheet.
            Assert.Contains("\"小明\" | btnDel: [···]", screen);

            screen = phone.Do("row lvFriendList 0");
            Assert.StartsWith("== 查看用户资料 (UserInfo)", screen);
            Assert.Contains("lblNickName: [小明]", screen);
            Assert.Contains("lblBirthday: [19岁]", screen);
            Assert.Contains("btnDelFriend: [删除好友]", screen);

            phone.Do("tap btnNavBack");
            // The sheet is titled with the friend's nickname.
            Assert.Contains("!! sheet: 小明 | [查看该宠友] [删除该宠友] [取消]", phone.Do("rowtap lvFriendList 0 btnDel"));
            screen = phone.Do("choose 删除该宠友");
            // Deleting the only friend shows the empty-list text and empties the stored list.
            Assert.Contains("NoFriends: \"您还没有添加过好友\"", screen);
            Assert.Equal("", Friends(me));
        }

        [Fact]
        public void FriendDelete_KeepsAFriendWhoseLoginNameEndsWithTheirs()
        {
            // longer is the friend's number with "86" in front, so it ends with the friend's login
            // name.
            string me = Server.Register(), friend = User("小明"), longer = "86" + friend;
            // Registers an account under that login name so that both entries can be listed.
            Server.Post("api/UserRegister", new { PhoneNumber = Server.NewPhoneNumber(), Password = "pw123456", LoginName = longer });
            // longer comes first in the stored list and is row 0 in the app; the test deletes row
            // 1, the friend.
            Server.Post("api/UpdateUserFriendList", new { PhoneNumber = me, AddedFriends = longer + "|" + friend + "|" });
            using var phone = new PhoneSession();
            phone.Login(me);
            phone.Run("tab 4", "tap btnFriendList", "rowtap lvFriendList 1 btnDel");
            Assert.Contains("lvFriendList: list of 1", phone.Do("choose 删除该宠友"));
            // Only the friend's own entry is gone; the longer one survives intact.
            Assert.Equal(longer + "|", Friends(me));

            // The same from the friend's profile (删除好友).
            Server.Post("api/UpdateUserFriendList", new { PhoneNumber = me, AddedFriends = longer + "|" + friend + "|" });
            // The list is restored first, then the same delete is done from the friend's profile.
            phone.Run("tap btnNavBack", "tap btnFriendList", "row lvFriendList 1", "tap btnDelFriend");
            Assert.Equal(longer + "|", Friends(me));
        }
    }
}
