/*
 * Drives the phone program through the account screens (consent, login, registration, password
 * reset, profile, avatar and settings) by sending text commands to a PhoneSession and asserting on
 * the screen text each command prints. Users, pets and avatars that a test needs beforehand are
 * posted straight to the server with Server. Results the screen cannot show are read back from the
 * same JSON API. Every test takes fresh phone numbers, so tests sharing the one server process do
 * not see each other's users. Each alert is dismissed with a choose command naming its button
 * before the next step.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ObroTia.Tests
{
    public class AccountTests
    {
        // A 40x30 JPEG for the gallery stand-in.
        const string Photo = "/9j/4AAQSkZJRgABAQAAAQABAAD/2wBDABsSFBcUERsXFhceHBsgKEIrKCUlKFE6PTBCYFVlZF9VXVtqeJmBanGQc1tdhbWGkJ6jq62rZ4C8ybqmx5moq6T/2wBDARweHigjKE4rK06kbl1upKSkpKSkpKSkpKSkpKSkpKSkpKSkpKSkpKSkpKSkpKSkpKSkpKSkpKSkpKSkpKSkpKT/wAARCAAeACgDASIAAhEBAxEB/8QAGAABAQEBAQAAAAAAAAAAAAAAAAIBAwX/xAAbEAEAAwADAQAAAAAAAAAAAAAAAQIREiFBUf/EABcBAQEBAQAAAAAAAAAAAAAAAAQDAQX/xAAcEQACAgMBAQAAAAAAAAAAAAACAwABBBESE0H/2gAMAwEAAhEDEQA/APSNwRee2vb5B1IqX6FqbyhW65KpPYacsiOhL7Etxhodj8lgOlAwi0erE2qpo83KLZay6qclVj1WR8aKrD4Lor3qXZk9DzVQAdCT/9k=";

        /// <summary>
        /// Reads the UserID field of the user record looked up by phone number; tests need it
        /// because avatar files and addresses are kept under the user's ID, not the phone number.
        /// </summary>
        static string UserID(string number) => (string)Server.Get("api/GetUserInfoByPhoneNumber?phoneNumber=" + number)["UserID"];

        [Fact]
        public void Consent_DisagreeKeepsIt_TheAgreementAndPolicyOpenAndClose()
        {
            using var phone = new PhoneSession();
            // Declining the consent overlay only raises an alert. Dismissing it leaves the overlay
            // (gdPrivacy) in place, which the next assertion checks.
            Assert.Contains("请在接受我们的服务前同意", phone.Do("tap btnNotAgree"));
            Assert.Contains("gdPrivacy:", phone.Do("choose 知道了"));
            // The agreement and policy pages open from the overlay, and going back from either
            // must land on the overlay again, not past it.
            Assert.StartsWith("== 服务协议 (ServiceAgreement)", phone.Do("tap btnServiceAgreement"));
            Assert.Contains("gdPrivacy:", phone.Do("tap btnNavBack"));
            Assert.StartsWith("== 隐私政策 (PrivacyPolicy)", phone.Do("tap btnPrivacyPolicy"));
            // Screen still holds the text returned by the previous Do, so this checks the policy
            // page's content label without sending another command.
            Assert.Contains("lblContent:", phone.Screen);
            // "back" is the device back command, unlike tapping btnNavBack; it also returns to the
            // overlay, whose decline button is still shown.
            Assert.Contains("btnNotAgree:", phone.Do("back"));
        }

        [Fact]
        public void LogIn_TheTabsLoadTheUser_HomePet_SettingAvatarAndPowerMode()
        {
            string number = Server.NewPhoneNumber();
            // The user is made on the server with LowerPowerMode true, so the Settings tab must
            // show the power-saving label without any tap on the phone.
            Server.Post("api/UserRegister", new { PhoneNumber = number, Password = "pw123456", LoginName = number, LowerPowerMode = true });
            string userID = UserID(number);
            // AvatarUrl holds only a name; the phone builds the image address from the user's ID
            // and that name plus ".jpg", as the assertion below expects for "a1".
            Server.Post("api/SaveUserAvatarUrl", new { PhoneNumber = number, AvatarUrl = "a1" });
            Server.Post("api/AddPetInfoV2", new { PetID = Guid.NewGuid().ToString(), PetName = "旺财", UserID = userID });
            using var phone = new PhoneSession();
            // Login returns the screen after its final one-second wait, by which time the home tab
            // shows the pet added above.
            Assert.Contains("lblPetName: \"旺财\"", phone.Login(number));
            // Tab 2 shows a web page whose address carries the phone number as a query parameter.
            Assert.Contains("PetWalkMap.aspx?PhoneNumber=" + number, phone.Do("tab 2"));
            string screen = phone.Do("tab 4");
            Assert.Contains($"btnMyHead: image http://pet.example/upload/user/{userID}/a1.jpg", screen);
            Assert.Contains("lblPositionFrequency: [省电模式]", screen);
        }

        [Fact]
        public void LogIn_Checks_EmptyPhone_EmptyPassword_WrongPassword_UnregisteredPhone()
        {
            // Server.Register gives the user the default password pw123456.
            string number = Server.Register();
            using var phone = new PhoneSession();
            phone.Do("tap btnAgree");
            // The checks run in a fixed order: empty phone, then empty password, then a wrong
            // password for a registered number, then an unknown number. Each step fills in only
            // what the previous alert asked for.
            Assert.Contains("| 请输入手机号 |", phone.Do("tap btnLogin"));
            phone.Run("choose 知道了", $"type entPhoneNumber {number}");
            Assert.Contains("| 请输入登录密码 |", phone.Do("tap btnLogin"));
            phone.Run("choose 知道了", "type entPassword wrong1");
            Assert.Contains("| 密码错误 |", phone.Do("tap btnLogin"));
            // The password field still holds wrong1, so the expected alert shows that an unknown
            // number is reported as unregistered rather than as a wrong password.
            phone.Run("choose 知道了", $"type entPhoneNumber {Server.NewPhoneNumber()}");
            Assert.Contains("| 该手机号未注册 |", phone.Do("tap btnLogin"));
            // Dismissing the last alert leaves the login page open.
            Assert.StartsWith("== 登录 (UserLogin)", phone.Do("choose 知道了"));
        }

        [Fact]
        public void Register_WithTheSmsCode_ThenLogIn_ShowsTheTabs()
        {
            string number = Server.NewPhoneNumber();
            using (var phone = new PhoneSession())
            {
                // Tapping btnVerifyCode makes an SMS line appear in the phone's output, from which
                // SmsCode takes the code on the next line.
                phone.Run("tap btnAgree", "tap btnRegister", $"type entPhoneNumber {number}", "tap btnVerifyCode");
                phone.Run($"type entVerifyCode {phone.SmsCode(number)}", "type entPassword pw123456", "type entPasswordAgain pw123456");
                string screen = phone.Do("tap btnRegister");
                Assert.Contains("注册成功", screen);
                // Logged in: the tabs load the new user.
                Assert.Contains("btnAddPet: [+添加宠物]", phone.Do("choose 知道了"));
                // A user registered from the phone gets the default avatar image and the
                // normal-mode label in Settings.
                screen = phone.Do("tab 4");
                Assert.Contains("btnMyHead: image default_user.png", screen);
                Assert.Contains("lblPositionFrequency: [正常模式]", screen);
            }
            // Read after the first session is disposed: registering from the phone stored the
            // phone number as the LoginName.
            Assert.Equal(number, (string)Server.Get("api/GetUserInfoByPhoneNumber?phoneNumber=" + number)["LoginName"]);

            // A second phone process logs in with the password chosen at registration and must
            // land on the first tab.
            using (var phone = new PhoneSession())
            {
                string screen = phone.Login(number);
                Assert.StartsWith("== 首页", screen);
                Assert.Contains("tabs: *0 首页", screen);
            }
        }

        [Fact]
        public void Register_Checks_RegisteredPhone_EmptyFields_DifferentPasswords_WrongCode_CodeOfAnotherNumber()
        {
            // registered already exists on the server; number and other are fresh and must still
            // be unregistered when the test ends.
            string registered = Server.Register(), number = Server.NewPhoneNumber(), other = Server.NewPhoneNumber();
            using var phone = new PhoneSession();
            phone.Run("tap btnAgree", "tap btnRegister");
            // With the form empty, the phone number is checked before anything else.
            Assert.Contains("| 请输入手机号 |", phone.Do("tap btnRegister"));
            phone.Run("choose 知道了", $"type entPhoneNumber {registered}");
            // An already-registered number is refused when the code is requested, before any SMS
            // is sent, which the next line checks against all output so far.
            Assert.Contains("该手机号已被注册", phone.Do("tap btnVerifyCode"));
            Assert.DoesNotContain("[SMS to 86-" + registered, phone.Output);
            // A code is now sent to number but not typed, so the checks that follow show that the
            // password fields are validated before the code.
            phone.Run("choose 知道了", $"type entPhoneNumber {number}", "tap btnVerifyCode");
            Assert.Contains("| 请输入登录密码 |", phone.Do("tap btnRegister"));
            phone.Run("choose 知道了", "type entPassword pw123456");
            Assert.Contains("| 请再次输入登录密码 |", phone.Do("tap btnRegister"));
            phone.Run("choose 知道了", "type entPasswordAgain pw654321");
            Assert.Contains("| 两次输入的登录密码不一致 |", phone.Do("tap btnRegister"));
            // With both passwords matching, the code 0000 typed here is expected to be refused.
            phone.Run("choose 知道了", "type entPasswordAgain pw123456", "type entVerifyCode 0000");
            Assert.Contains("| 手机验证码有误 |", phone.Do("tap btnRegister"));
            // The code sent to one number does not register another.
            phone.Run("choose 知道了", $"type entVerifyCode {phone.SmsCode(number)}", $"type entPhoneNumber {other}");
            Assert.Contains("| 手机验证码有误 |", phone.Do("tap btnRegister"));
            Assert.StartsWith("== 新用户注册", phone.Do("choose 知道了"));
            // Assert.Empty works on the parsed JToken because it is enumerable; an empty lookup
            // result means the failed attempts registered neither number.
            Assert.Empty(Server.Get("api/GetUserInfoByPhoneNumber?phoneNumber=" + number));
            Assert.Empty(Server.Get("api/GetUserInfoByPhoneNumber?phoneNumber=" + other));
        }

        [Fact]
        public void ResetPassword_WithTheSmsCode_ThenLogInWithTheNewOne()
        {
            string number = Server.Register();
            using var phone = new PhoneSession();
            // The code request here goes to a number that is already registered, the opposite of
            // what registration accepts.
            phone.Run("tap btnAgree", "tap btnFindPassword", $"type entPhoneNumber {number}", "tap btnVerifyCode");
            phone.Run($"type entVerifyCode {phone.SmsCode(number)}", "type entPassword newpw1", "type entPasswordAgain newpw1");
            // Saving the new password gives a success alert whose button, 好的, returns to the login
            // page.
            Assert.Contains("登录密码重置成功", phone.Do("tap btnOK"));
            Assert.StartsWith("== 登录 (UserLogin)", phone.Do("choose 好的"));
            // Logging in by hand with the new password and reaching home shows that the server
            // stored it.
            Assert.StartsWith("== 首页", phone.Run($"type entPhoneNumber {number}", "type entPassword newpw1", "tap btnLogin"));
        }

        [Fact]
        public void ResetPassword_Checks_EmptyFields_DifferentPasswords_NoCodeSent_WrongCode_CodeOfAnotherNumber()
        {
            // Both users start with pw123456, and the final loop checks that this is still their
            // password.
            string number = Server.Register(), other = Server.Register();
            using var phone = new PhoneSession();
            phone.Run("tap btnAgree", "tap btnFindPassword");
            Assert.Contains("| 请输入手机号 |", phone.Do("tap btnOK"));
            phone.Run("choose 知道了", $"type entPhoneNumber {number}");
            Assert.Contains("| 请输入登录密码 |", phone.Do("tap btnOK"));
            phone.Run("choose 知道了", "type entPassword newpw1");
            Assert.Contains("| 请再次输入登录密码 |", phone.Do("tap btnOK"));
            phone.Run("choose 知道了", "type entPasswordAgain newpw2");
            // The reset page words its mismatch alert differently from the registration page, so
            // the exact text matters here.
            Assert.Contains("| 两次输入的密码不一致 |", phone.Do("tap btnOK"));
            phone.Run("choose 知道了", "type entPasswordAgain newpw1");
            Assert.Contains("| 手机验证码有误 |", phone.Do("tap btnOK")); // no code sent yet, the code left empty
            // A code is now sent to number, but 0000 is typed instead and must fail.
            phone.Run("choose 知道了", "tap btnVerifyCode", "type entVerifyCode 0000");
            Assert.Contains("| 手机验证码有误 |", phone.Do("tap btnOK"));
            // The code sent to one number does not reset another's password.
            phone.Run("choose 知道了", $"type entVerifyCode {phone.SmsCode(number)}", $"type entPhoneNumber {other}");
            Assert.Contains("| 手机验证码有误 |", phone.Do("tap btnOK"));
            Assert.StartsWith("== 重置密码", phone.Do("choose 知道了"));
            // Logging in through the API with the old password succeeds for both users, so no
            // refused attempt changed either password.
            foreach (var n in new[] { number, other })
                Assert.True((bool)Server.Post("api/UserLogin", new { PhoneNumber = n, Password = "pw123456" })["IsSuccess"]);
        }

        [Fact]
        public void EditProfile_SavedToTheServer_AndShownWhenReopened()
        {
            string number = Server.Register();
            using var phone = new PhoneSession();
            phone.Login(number);
            // The nickname row in Settings opens the profile editor. Saving with the nickname
            // empty is refused first.
            phone.Run("tab 4", "tap btnNickName");
            Assert.Contains("昵称是一定要填滴", phone.Do("tap btnSaveInfo"));
            // Tapping btnGender opens the gender picker as a popup page.
            Assert.StartsWith("== 选择性别 (PopupPickerUserGender) (popup)", phone.Run("choose 知道了", "type entNickName 小明", "tap btnGender"));
            // Row 1 of the gender list is the one the server later stores as 女; the birthday is
            // set with the date picker command.
            phone.Run("row lvGenderList 1", "pick entBirthday 2015-06-01", "type entLabels 爱遛狗");
            // A successful save closes the editor and returns to Settings.
            Assert.StartsWith("== 设置", phone.Do("tap btnSaveInfo"));
            var user = Server.Get("api/GetUserInfoByPhoneNumber?phoneNumber=" + number);
            // The three saved fields are joined with spaces so that one assertion compares them.
            Assert.Equal("小明 女 爱遛狗", $"{user["NickName"]} {user["Gender"]} {user["Labels"]}");

            // Reopening the editor must read the saved profile back and fill every field.
            string screen = phone.Do("tap btnNickName");
            foreach (var shown in new[] { "entNickName: \"小明\"", "lblGender: \"女\"", "entBirthday: 2015-06-01", "entLabels: \"爱遛狗\"" })
                Assert.Contains(shown, screen);
        }

        [Fact]
        public void EditProfile_WhenTheProfileFailsToLoad_SaveIsOff_AndTheProfileKept()
        {
            string number = Server.Register();
            // The profile is saved on the server with an empty Birthday, and this test expects the
            // editor to report a failed load for it.
            Server.Post("api/SaveUserInfo", new { PhoneNumber = number, NickName = "小红", Gender = "女", Birthday = "", Labels = "爱猫" });
            using var phone = new PhoneSession();
            phone.Login(number);
            Assert.Contains("个人资料读取失败", phone.Run("tab 4", "tap btnNickName"));
            // After the load failure, the save button is shown disabled.
            Assert.Contains("btnSaveInfo: [保存] (disabled)", phone.Do("choose 知道了"));
            // Tapping the disabled button must send nothing, which the server read below confirms
            // by finding the profile unchanged.
            phone.Do("tap btnSaveInfo");
            var user = Server.Get("api/GetUserInfoByPhoneNumber?phoneNumber=" + number);
            Assert.Equal("小红 女 爱猫", $"{user["NickName"]} {user["Gender"]} {user["Labels"]}");
        }

        [Fact]
        public void ChangeAvatar_TheCroppedJpegIsUploaded_AndSettingShowsIt()
        {
            // The photo file gets a unique name in the temp folder, so separate runs do not share
            // it.
            string number = Server.Register(), photo = Path.Combine(Path.GetTempPath(), $"obrotia-photo-{Guid.NewGuid():N}.jpg");
            File.WriteAllBytes(photo, Convert.FromBase64String(Photo));
            // OBROTIA_GALLERY_PHOTO goes to the phone process as an environment variable naming
            // the file offered when a photo is picked from the gallery.
            using var phone = new PhoneSession(("OBROTIA_GALLERY_PHOTO", photo));
            phone.Login(number);
            phone.Run("tab 4", "tap btnNickName");
            // The upload button picks that file and opens the cropper.
            Assert.Contains("photoCropper: (PhotoCropperCanvasView)", phone.Do("tap btnUploadHeadPic"));
            // After btnDone and going back, the server holds the new avatar and Settings is on
            // screen.
            phone.Run("tap btnDone", "tap btnNavBack");

            string userID = UserID(number), avatar = (string)Server.Get("api/GetUserInfoByPhoneNumber?phoneNumber=" + number)["AvatarUrl"];
            // The server saves avatars under its upload folder as user/<UserID>/<AvatarUrl>.jpg.
            byte[] jpeg = File.ReadAllBytes(Path.Combine(Server.UploadDir, "user", userID, avatar + ".jpg"));
            // Looks for the baseline start-of-frame marker FF C0 after the two-byte start-of-image
            // marker. In that segment the length takes two bytes and the precision one, so the
            // height sits at offsets 5-6 and the width at 7-8, both big-endian.
            int sof = Enumerable.Range(2, jpeg.Length - 9).First(i => jpeg[i] == 0xFF && jpeg[i + 1] == 0xC0); // frame header: size
            Assert.Equal((0xFF, 0xD8), (jpeg[0], jpeg[1]));
            // Each size is rebuilt as the high byte shifted left 8 OR the low byte; for example,
            // bytes 0x00 and 0x1E give 30, the shorter side of the source photo.
            Assert.Equal((30, 30), (jpeg[sof + 5] << 8 | jpeg[sof + 6], jpeg[sof + 7] << 8 | jpeg[sof + 8])); // the 40x30 photo cropped square
            // Screen is Settings after the nav back, now showing the uploaded avatar's address.
            Assert.Contains($"btnMyHead: image http://pet.example/upload/user/{userID}/{avatar}.jpg", phone.Screen);
        }

        [Fact]
        public void PowerSaving_TheSwitchSetsTheMode_AndSettingsLabelFollows()
        {
            using var phone = new PhoneSession();
            phone.Login(Server.Register());
            // A user from Server.Register starts in normal mode.
            Assert.Contains("lblPositionFrequency: [正常模式]", phone.Do("tab 4"));
            // The frequency row opens a page whose switch is off for that user.
            Assert.Contains("swLowPowerMode: 省电模式: off", phone.Do("tap btnPositionFrequency"));
            // Toggling the switch and going back must update the Settings label at once, checked
            // on the screen already printed.
            phone.Run("tap swLowPowerMode", "tap btnNavBack");
            Assert.Contains("lblPositionFrequency: [省电模式]", phone.Screen);
            // Reopening shows the switch on, so the setting was kept, not just the label.
            Assert.Contains("swLowPowerMode: 省电模式: on", phone.Do("tap btnPositionFrequency"));
        }

        [Fact]
        public void SettingRows_AccountSecurity_PrivacyPolicy_Tutorial_About_Feedback()
        {
            using var phone = new PhoneSession();
            phone.Login(Server.Register());
            phone.Do("tab 4");
            // Account security opens the same reset page as the forgotten-password link. Each row
            // is followed by btnNavBack to check that it returns to Settings.
            Assert.StartsWith("== 重置密码 (ResetPassword)", phone.Do("tap btnAccountSecurity"));
            Assert.StartsWith("== 设置", phone.Do("tap btnNavBack"));
            Assert.StartsWith("== 隐私政策 (PrivacyPolicy)", phone.Do("tap btnPrivacyPolicy"));
            Assert.StartsWith("== 设置", phone.Do("tap btnNavBack"));
            // The tutorial row opens a web view on the web address the phone was started with.
            Assert.Contains("webView: web http://pet.example/Tutorial/V_2_0/text.html", phone.Do("tap btnTutorial"));
            Assert.StartsWith("== 设置", phone.Do("tap btnNavBack"));
            // The version label is matched only as three dotted numbers, so a new version number
            // keeps the test passing.
            Assert.Matches(@"lblVersionName: "" - 公测版 \d+\.\d+\.\d+", phone.Do("tap btnAbout"));
            // Feedback is opened from the About page, so after its alert the phone returns there,
            // and one more btnNavBack reaches Settings.
            phone.Run("tap btnUserFeedback", "type edtMomentsText 很好用");
            Assert.Contains("您的反馈意见已提交！", phone.Do("tap btnOK"));
            Assert.StartsWith("== 关于遛了么 (SettingAbout)", phone.Do("choose 知道了"));
            Assert.StartsWith("== 设置", phone.Do("tap btnNavBack"));
        }
    }
}
