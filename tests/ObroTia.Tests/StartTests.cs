/*
 * Checks that a logged-out session opens on a login modal with a privacy consent panel, and that
 * tapping agree removes the panel but leaves the login button.
 */
using Xunit;

namespace ObroTia.Tests
{
    public class StartTests
    {
        [Fact]
        public void LoggedOut_ShowsLoginOverTheTabsWithConsent_AgreeClosesIt()
        {
            using var phone = new PhoneSession();
            Assert.StartsWith("== 登录 (UserLogin) (modal over MainPage)", phone.Screen);
            Assert.Contains("gdPrivacy:", phone.Screen);
            Assert.Contains("btnAgree: [同意]", phone.Screen);

            string screen = phone.Do("tap btnAgree");
            Assert.DoesNotContain("gdPrivacy:", screen);
            Assert.Contains("btnLogin: [登 录]", screen);
        }
    }
}
