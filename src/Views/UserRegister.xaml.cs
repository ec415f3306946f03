/*
 * Registration page that validates a phone number, a password typed twice and an SMS verification
 * code, then registers the account through the web API and logs in straight away with the same
 * request. The verify-code button first checks that the number is not already registered. It then
 * generates a code with NextSecureInt, stores the code and number in AppGlobalState, and sends the
 * code by SMS. btnRegister_Clicked later compares the entered code and number against that shared
 * state, so a code must be requested before registering. After a successful login, the user's
 * profile and default settings are written to Preferences and the modal page closes.
 */
using System;
using System.Text;
using System.Net.Http;
using System.Numerics;
using System.IO;
using System.Security.Cryptography;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Plugin.Permissions;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;

using ObroTia.Global;
using ObroTia.Utils;

using qcloudsms_csharp;
using qcloudsms_csharp.httpclient;
using qcloudsms_csharp.json;

namespace ObroTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UserRegister : ContentPage
    {
        /// <summary>
        /// Settings passed to the SMS sender in BtnVerifyCode_Clicked; the template gets two
        /// parameters, the phone number and the generated code.
        /// </summary>
        private int appid = 0;
        private string appkey = "YOUR_APP_KEY";
        private int templateId = 423482;
        private string smsSign = "示例签名";

        public UserRegister()
        {
            InitializeComponent();

           
            // All entries start as empty strings rather than null, so the Trim calls in the click
            // handlers have a string to work on.
            entPhoneNumber.Text = string.Empty;
            entPassword.Text = string.Empty;
            entPasswordAgain.Text = string.Empty;
            entVerifyCode.Text = string.Empty;

        }

        /// <summary>
        /// The toolbar item and the back button both just close this modal page.
        /// </summary>
        private async void ToolbarItem_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }

        private async void BtnNavBack_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }

        private async void btnRegister_Clicked(object sender, EventArgs e)
        {

            // Sent as "longitude|latitude"; it stays "0|0" when location is unavailable or there
            // is no last-known fix, and it is read before the network check.
            string strCurrentGeoPos = "0|0";

            if (LocationUtils.IsLocationAvailable())
            {

                // Uses the cached last position, which can be null, instead of waiting for a new
                // fix.
                Position Current_Position = await CrossGeolocator.Current.GetLastKnownLocationAsync();

                if (Current_Position != null)
                {
                    string strLongitude = Current_Position.Longitude.ToString();
                    string strLatitude = Current_Position.Latitude.ToString();
                    strCurrentGeoPos = strLongitude + "|" + strLatitude;
                }

            }


            if (Connectivity.NetworkAccess != NetworkAccess.Internet)
            {
                await DisplayAlert("提示", "请确认您的手机是否已联网", "知道了");
                return;
            }

            string strPhoneNumber = entPhoneNumber.Text.Trim();
            string strPassword = entPassword.Text.Trim();
            string strPasswordAgain = entPasswordAgain.Text.Trim();
            string strVerifyCode = entVerifyCode.Text.Trim();

            if (string.IsNullOrEmpty(strPhoneNumber))
            {
                await DisplayAlert("提示", "请输入手机号", "知道了");
                return;
            }

            if (string.IsNullOrEmpty(strPassword))
            {
                await DisplayAlert("提示", "请输入登录密码", "知道了");
                return;
            }

            if (string.IsNullOrEmpty(strPasswordAgain))
            {
                await DisplayAlert("提示", "请再次输入登录密码", "知道了");
                return;
            }

            if (strPassword != strPasswordAgain)
            {
                await DisplayAlert("提示", "两次输入的登录密码不一致", "知道了");
                return;
            }

            // When the setting requires it, both the code and the phone number must match what the
            // last verify-code request stored, so changing the number after requesting a code
            // fails here.
            if (AppGlobalSetting.RegisterNeedVerifyCode)
            {
                if (strVerifyCode != AppGlobalState.VerifyCode || strPhoneNumber != AppGlobalState.VerifyPhoneNumber)
                {
                    await DisplayAlert("提示", "手机验证码有误", "知道了");
                    return;
                }
            }

            JObject ReqData = new JObject();
            ReqData.Add("PhoneNumber", strPhoneNumber);
            ReqData.Add("Password", strPassword);
            ReqData.Add("CurrentGeoPos", strCurrentGeoPos);

            // LoginName is set to the phone number so the same object can be reused unchanged as
            // the UserLogin request below.
            ReqData.Add("LoginName", strPhoneNumber);

            JObject ResData = WebAPI.CallPostWebAPI("UserRegister", "POST", ReqData);

            // A null response ends the handler without showing any message on this page.
            if (ResData==null)
            {
                return;
            }

            if ((Boolean)ResData["IsSuccess"])
            {
                // Logs in at once with the registration data; if that fails the account already
                // exists, so the user is told to log in manually and the page closes.
                ResData = WebAPI.CallPostWebAPI("UserLogin", "POST", ReqData);
                if (ResData == null || !(bool)ResData["IsSuccess"])
                {
                    await DisplayAlert("提示", "注册成功，请登录", "知道了");
                    await Navigation.PopModalAsync();
                    return;
                }

                //持久化存储登录信息
                Preferences.Clear();
                // Preferences.Clear() above wipes any earlier user's values first. The profile
                // fields then come from the login response, and the electronic fence (radius "50",
                // stored as a string) and low-power mode get default values.
                Preferences.Set("UserLogin", true);
                Preferences.Set("LoginUser_PhoneNumber", strPhoneNumber);
                Preferences.Set("UserID", ResData["UserID"].ToString());
                Preferences.Set("NickName", ResData["NickName"].ToString());
                Preferences.Set("LoginName", ResData["LoginName"].ToString());
                Preferences.Set("AvatarUrl", ResData["AvatarUrl"].ToString());
                Preferences.Set("Gender", ResData["Gender"].ToString());
                Preferences.Set("Labels", ResData["Labels"].ToString());

                Preferences.Set("ElectronicFence", true);
                Preferences.Set("ElectronicFenceRadius", "50");
                Preferences.Set("LowPowerMode", false);

                // Reset so the friend circle is treated as not loaded for the newly logged-in
                // user.
                AppGlobalState.FriendCircleLoaded = false;

                DisplayAlert("提示", "注册成功", "知道了");
                
                await Navigation.PopModalAsync();

            }

        }

        private void BtnVerifyCode_Clicked(object sender, EventArgs e)
        {
            string strPhoneNumber = entPhoneNumber.Text.Trim();

            JObject ReqData = new JObject();
            ReqData.Add("LoginName", strPhoneNumber);
            // Refuses to send a code for a number that is already registered; a null response
            // returns silently.
            JObject ResData = WebAPI.CallPostWebAPI("LoginNameExists", "POST", ReqData);

            if (ResData==null)
            {
                return;
            }

            if ((Boolean)ResData["IsExists"])
            {
                DisplayAlert("提示", "该手机号已被注册。如果您忘记了密码，可以尝试找回。", "知道了");
                return;
            }
            
            // NextSecureInt(1234, 9876) yields 1234 to 9875. The code and number are stored before
            // sending, so they stay set even when the send below fails.
            AppGlobalState.VerifyCode = NextSecureInt(1234, 9876).ToString();
            AppGlobalState.VerifyPhoneNumber = strPhoneNumber;
            bool sent = false;

            try
            {
                SmsSingleSender ssender = new SmsSingleSender(appid, appkey);
                var result = ssender.sendWithParam("86", 
                    entPhoneNumber.Text.Trim(), 
                    templateId, 
                    new String[] { entPhoneNumber.Text.Trim(), 
                        AppGlobalState.VerifyCode }, 
                    smsSign, 
                    "", 
                    "");
                Console.WriteLine(result);
                // Counts as sent only when the service's result field is 0; any exception leaves
                // sent false and is only written to the console.
                sent = result.result == 0;
            }
            catch (JSONException ex)
            {
                Console.WriteLine(ex);
            }
            catch (HTTPException ex)
            {
                // HTTP响应码错误
                Console.WriteLine(ex);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }

            if (!sent)
            {
                DisplayAlert("提示", "验证码发送失败，请稍后再试", "知道了");
                return;
            }
            // Disabled after a successful send to stop repeated code requests from this button.
            btnVerifyCode.Text = "已发送";
            btnVerifyCode.IsEnabled = false;
        }

        /// <summary>
        /// Returns a value from minValue up to maxValue minus one. Four bytes from the
        /// cryptographic generator form a uint, which is reduced modulo the range width. For (1234,
        /// 9876) the width is 8642, so a raw value of 10000 gives 1358 and a result of 2592. Equal
        /// bounds make the width zero and the modulo throw.
        /// </summary>
        private static int NextSecureInt(int minValue, int maxValue)
        {
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                byte[] bytes = new byte[4];
                rng.GetBytes(bytes);
                uint value = BitConverter.ToUInt32(bytes, 0);
                return (int)(minValue + value % (uint)(maxValue - minValue));
            }
        }

        /// <summary>
        /// The service agreement and privacy policy pages open as modals on top of this page.
        /// </summary>
        private async void btnServiceAgreement_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushModalAsync(new ServiceAgreement());
        }

        private async void btnPrivacyPolicy_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushModalAsync(new PrivacyPolicy());
        }
    }
}
