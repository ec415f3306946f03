/*
 * Resets a user's password after checking an SMS verification code. BtnVerifyCode_Clicked makes a
 * random four-digit code, stores it and the phone number in AppGlobalState, and texts it through
 * the qcloudsms SmsSingleSender. btnOK_Clicked checks the entries, compares the typed code and
 * phone number with those stored values, then posts the phone number and new password to the
 * ResetPassword web API. A code must be requested before OK can succeed, and the page closes only
 * when the API reports success.
 */
using System;
using System.Text;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using ObroTia.Utils;
using System.Net.Http;
using System.IO;

using SkiaSharp;
using SkiaSharp.Views.Forms;
using System.Runtime.CompilerServices;
using ObroTia.Global;


using CarouselView.FormsPlugin.Abstractions;
using Plugin.Permissions;

using Plugin.Media;
using Plugin.Media.Abstractions;
using Plugin.Permissions.Abstractions;

using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.Exceptions;
using Plugin.BLE.Abstractions.EventArgs;

using qcloudsms_csharp;
using qcloudsms_csharp.json;
using qcloudsms_csharp.httpclient;
using ObroTia.Models;
using System.Security.Cryptography;

namespace ObroTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ResetPassword : ContentPage
    {
        #region Members
        /// <summary>
        /// appid and appkey are the credentials given to SmsSingleSender.
        /// </summary>
        int appid = 0;
        string appkey = "YOUR_APP_KEY";

        /// <summary>
        /// templateId and smsSign are passed to sendWithParam as the SMS template and signature.
        /// </summary>
        int templateId = 416746;
        string smsSign = "示例公司";

        /// <summary>
        /// Static, so one value is shared by every ResetPassword page; it is overwritten each time
        /// OK is pressed, even if the checks then fail.
        /// </summary>
        static string G_PhoneNumber = string.Empty;
        #endregion
        public ResetPassword()
        {
            InitializeComponent();

            entPhoneNumber.Text = string.Empty;
            entPassword.Text = string.Empty;
            entPasswordAgain.Text = string.Empty;
            entVerifyCode.Text = string.Empty;
        }

        /// <summary>
        /// Both close buttons just pop this modal page.
        /// </summary>
        private async void ToolbarItem_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }

        private async void BtnNavBack_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }

        private async void btnOK_Clicked(object sender, EventArgs e)
        {
            // Entries are trimmed, so spaces around the phone number, passwords or code are
            // ignored in every check below.
            string strPhoneNum = entPhoneNumber.Text.Trim();
            string strPassword = entPassword.Text.Trim();
            string strPasswordAgain = entPasswordAgain.Text.Trim();
            string strVerifyCode = entVerifyCode.Text.Trim();
            G_PhoneNumber = strPhoneNum;

            if (string.IsNullOrEmpty(strPhoneNum))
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

            // An exact, case-sensitive comparison of the two trimmed passwords.
            if (strPassword != strPasswordAgain)
            {
                await DisplayAlert("提示", "两次输入的密码不一致", "知道了");
                return;
            }

            // Both the code and the phone number must match what BtnVerifyCode_Clicked stored, so
            // a code sent to one number cannot reset another.
            if (strVerifyCode != AppGlobalState.VerifyCode || strPhoneNum != AppGlobalState.VerifyPhoneNumber)
            {
                await DisplayAlert("提示", "手机验证码有误", "知道了");
                return;
            }

            JObject jsonParameterOfVericification = new JObject();
            jsonParameterOfVericification.Add("PhoneNumber", strPhoneNum);
            jsonParameterOfVericification.Add("Pwd", strPassword);

            JObject jsonResponseResult = WebAPI.CallPostWebAPI("ResetPassword", "POST", jsonParameterOfVericification);
            // If IsSuccess is false, the page stays open and no message is shown.
            if ((bool)jsonResponseResult["IsSuccess"])
            {
                DisplayAlert("提示", "登录密码重置成功", "好的");
                await Navigation.PopModalAsync();
            }
        }

        private void BtnVerifyCode_Clicked(object sender, EventArgs e)
        {
            //发送手机验证码
            byte[] randomBytes = new byte[4];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(randomBytes);
            }
            // The remainder is 0 to 8641, so the code runs from 1234 to 9875; a random value of
            // 10000 gives 10000 % 8642 = 1358, plus 1234 = 2592.
            AppGlobalState.VerifyCode = (1234 + (int)(BitConverter.ToUInt32(randomBytes, 0) % 8642)).ToString();
            // The number is stored with the code so btnOK_Clicked can check that it has not
            // changed.
            AppGlobalState.VerifyPhoneNumber = entPhoneNumber.Text.Trim();
            bool sent = false;
            try
            {
                SmsSingleSender ssender = new SmsSingleSender(appid, appkey);
                // The code is sent to the typed number with country code 86, as the only template
                // parameter.
                var result = ssender.sendWithParam("86", entPhoneNumber.Text.Trim(), templateId,
                    new String[] { AppGlobalState.VerifyCode }, smsSign, "", "");
                Console.WriteLine(result);
                // Only a result of 0 counts as sent; any exception is logged and also leaves sent
                // false.
                sent = result.result == 0;
            }
            catch (JSONException e1)
            {
                Console.WriteLine(e1);
            }
            catch (HTTPException e2)
            {
                Console.WriteLine(e2);
            }
            catch (Exception e3)
            {
                Console.WriteLine(e3);
            }

            if (!sent)
            {
                DisplayAlert("提示", "验证码发送失败，请稍后再试", "知道了");
                return;
            }
            // After a send, the button is disabled, so this page cannot request another code.
            btnVerifyCode.Text = "已发送";
            btnVerifyCode.IsEnabled = false;
        }
    }
}
