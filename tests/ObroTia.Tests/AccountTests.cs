using Xunit;

namespace ObroTia.Tests
{
    public class AccountTests
    {
        [Fact]
        public void Register_WithTheSmsCode_ThenLogIn_ShowsTheTabs()
        {
            string number = Server.NewPhoneNumber();
            using (var phone = new PhoneSession())
            {
                phone.Run("tap btnAgree", "tap btnRegister", $"type entPhoneNumber {number}", "tap btnVerifyCode");
                phone.Run($"type entVerifyCode {phone.SmsCode(number)}", "type entPassword pw123456", "type entPasswordAgain pw123456");
                string screen = phone.Do("tap btnRegister");
                Assert.Contains("注册成功", screen);
            }
            Assert.Equal(number, (string)Server.Get("api/GetUserInfoByPhoneNumber?phoneNumber=" + number)["LoginName"]);

            using (var phone = new PhoneSession())
            {
                string screen = phone.Login(number);
                Assert.StartsWith("== 首页", screen);
                Assert.Contains("tabs: *0 首页", screen);
            }
        }
    }
}
