/*
 * Runs a modal login page: it checks connectivity and input, posts the phone number and password
 * to the web API, and on success copies the returned profile fields into Preferences, resets
 * friend-circle timestamps, broadcasts three MessagingCenter messages and closes itself.
 * OnAppearing sends the same three messages and closes the page when the "UserLogin" preference is
 * already true. The page also holds a privacy agreement overlay whose text comes from an embedded
 * resource. Agreeing asks for location, camera and storage permissions, and the overlay is shown
 * again while always-on location is not granted.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Reflection;
using ObroTia.Utils;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

namespace ObroTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UserLogin : ContentPage
    {
        public UserLogin()
        {
            InitializeComponent();
            // Both entries start as empty strings, so the Trim calls in btnLogin_Clicked have text
            // to work on before the user types.
            entPhoneNumber.Text = string.Empty;
            entPassword.Text = string.Empty;

            string para = string.Empty;
            para = "ObroTia.";
            // The manifest resource name is the "ObroTia." prefix followed by
            // "Files.PrivacyGuide.txt". If no resource has that name, GetManifestResourceStream
            // returns null, the StreamReader constructor throws, and the page cannot be built.
            using (var stream = new System.IO.StreamReader(typeof(UserLogin).GetTypeInfo().Assembly.GetManifestResourceStream(para + "Files.PrivacyGuide.txt")))
            {
                lblAgreementPolicyGuide.Text = stream.ReadToEnd();
            }
        }

        protected override async void OnAppearing()
        {
            // OnAppearing runs each time the page becomes visible again, including after a modal
            // page pushed from here is popped. That lets a login finished elsewhere close this
            // page the same way a successful login does.
            if (Preferences.Get("UserLogin", false) == true)
            {
                // Logged in by UserRegister: the tabs load the user as after a login.
                MessagingCenter.Send(this, "UserLogin");
                MessagingCenter.Send(this, "LoadFriendsMoments");
                MessagingCenter.Send(this, "LoadMyMapInfo");
                await Navigation.PopModalAsync();
                return;
            }
            // Only the phone number is prefilled from the last successful login; the password is
            // cleared on every appearance.
            string phonenumber = Preferences.Get("LoginUser_PhoneNumber", "");
            if (phonenumber != "")
            {
                entPhoneNumber.Text = phonenumber;
            }
            else
            {
                entPhoneNumber.Text = string.Empty;
            }
            entPassword.Text = string.Empty;
        }
        private async void ToolbarItem_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }
        private async void BtnNavBack_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }

        /***********************
         * 登录
         **********************/
        private async void btnLogin_Clicked(object sender, EventArgs e)
        {
            // The login is stopped here before any input is read when the device has no network
            // access at all.
            if (Connectivity.NetworkAccess == NetworkAccess.None)
            {
                await DisplayAlert("提示", "请确认您的手机是否已联网", "知道了");
                return;
            }

            // Trimming first means input made only of spaces counts as empty and gets the matching
            // prompt.
            string phonenumber = entPhoneNumber.Text.Trim();
            string password = entPassword.Text.Trim();

            if (string.IsNullOrEmpty(phonenumber))
            {
                await DisplayAlert("提示", "请输入手机号", "知道了");
                return;
            }
            if (string.IsNullOrEmpty(password))
            {
                await DisplayAlert("提示", "请输入登录密码", "知道了");
                return;
            }

            JObject myJObject = new JObject();
            myJObject.Add("PhoneNumber", phonenumber);
            myJObject.Add("Password", password);

            // The call is made synchronously. A null result ends the handler without any alert.
            JObject returnedJObject = WebAPI.CallPostWebAPI("UserLogin", "POST", myJObject);

            if (returnedJObject == null)
            { return; }
            if ((bool)returnedJObject["IsSuccess"] == true)//登录成功
            {
                // Clearing this flag lets the friend circle reload for the newly logged-in user.
                Global.AppGlobalState.FriendCircleLoaded = false;

                Preferences.Set("UserLogin", true);
                Preferences.Set("LoginUser_PhoneNumber", phonenumber);
                Preferences.Set("UserID", returnedJObject["UserID"].ToString());
                Preferences.Set("NickName", returnedJObject["NickName"].ToString());
                Preferences.Set("LoginName", returnedJObject["LoginName"].ToString());
                Preferences.Set("AvatarUrl", returnedJObject["AvatarUrl"].ToString());
                Preferences.Set("Gender", returnedJObject["Gender"].ToString());
                Preferences.Set("Labels", returnedJObject["Labels"].ToString());
                Preferences.Set("ElectronicFenceRadius", returnedJObject["ElectronicFenceRadius"].ToString());
                // The server field is read as "LowerPowerMode" but stored under the key
                // "LowPowerMode".
                Preferences.Set("LowPowerMode", (bool)returnedJObject["LowerPowerMode"]);
                Preferences.Set("CurrentGeoPos", returnedJObject["CurrentGeoPos"].ToString());
                // The fence switch comes from an exact string comparison. For example, a radius of
                // "500" turns it on, "0" turns it off, and "0.0" would turn it on.
                if (Preferences.Get("ElectronicFenceRadius", "0") != "0")
                {
                    Preferences.Set("ElectronicFence", true);
                }
                else
                {
                    Preferences.Set("ElectronicFence", false);
                }

                try
                {
                    // All four friend-circle timestamps restart at the login time. Any exception
                    // is swallowed so that the login can still finish.
                    FriendsCircle.G_LastNewMsgTime = DateTime.Now;
                    FriendsCircle.G_LastOldMsgTime = DateTime.Now;
                    FriendsCircle.G_LastNewDiscoveryTime = DateTime.Now;
                    FriendsCircle.G_LastOldDiscoveryTime = DateTime.Now;
                }
                catch { }

                try
                {
                    // The query string is built from the trimmed phone number. CurrViewUserID is
                    // removed only if the GET call does not throw.
                    string para = "?phoneNumber=" + phonenumber;
                    WebAPI.CallGetWebAPI("GetSelToIDEmpty", para, "GET");
                    Preferences.Remove("CurrViewUserID");
                }
                catch { }


                // Subscribers reload the user, friend moments and map info, in that order of
                // sending, before the page closes.
                MessagingCenter.Send(this, "UserLogin");
                MessagingCenter.Send(this, "LoadFriendsMoments");
                MessagingCenter.Send(this, "LoadMyMapInfo");

                // The pop task is discarded rather than awaited, so the handler returns without
                // waiting for the page to close.
                _ = Navigation.PopModalAsync();
            }
            else
            {
                // Both reason checks run, but only these two server reasons produce an alert. Any
                // other failure reason leaves the page silent.
                if ((string)returnedJObject["Reason"] == "该手机号未注册")
                {
                    await DisplayAlert("提示", "该手机号未注册", "知道了");
                }
                if ((string)returnedJObject["Reason"] == "密码错误")
                {
                    await DisplayAlert("提示", "密码错误", "知道了");
                }
            }
        }

        private async void btnRegister_Clicked(object sender, EventArgs e)
        {
            // When the registration page is popped, OnAppearing runs here again and picks up a
            // login made during registration.
            await Navigation.PushModalAsync(new UserRegister());
        }

        private async void btnFindPassword_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushModalAsync(new ResetPassword());
        }

        private async void btnAgree_Clicked(object sender, EventArgs e)
        {
            // Only the always-on location permission decides whether the agreement is accepted.
            var status = await Plugin.Permissions.CrossPermissions.Current.CheckPermissionStatusAsync(Plugin.Permissions.Abstractions.Permission.LocationAlways); //检查GPS获取权限
            if (status != Plugin.Permissions.Abstractions.PermissionStatus.Granted)
            {
                Plugin.Permissions.Abstractions.Permission[] permissions = new Plugin.Permissions.Abstractions.Permission[]
                {
                    Plugin.Permissions.Abstractions.Permission.LocationAlways,
                    Plugin.Permissions.Abstractions.Permission.Camera,
                    Plugin.Permissions.Abstractions.Permission.Storage
                }; //请求权限：GPS定位，相机，存储
                // Camera and storage are requested together with location, but their results are
                // not checked.
                await Plugin.Permissions.CrossPermissions.Current.RequestPermissionsAsync(permissions);
                status = await Plugin.Permissions.CrossPermissions.Current.CheckPermissionStatusAsync(Plugin.Permissions.Abstractions.Permission.LocationAlways); //再次检查GPS获取权限
            }
            if (status == Plugin.Permissions.Abstractions.PermissionStatus.Granted) //检查成功，关闭隐私政策
            {
                CloseAgreement();
            }
            else //检查失败，给出提示，再弹出隐私政策
            {
                // The overlay is hidden while the alert is shown and restored afterwards, so the
                // user cannot continue without location permission.
                CloseAgreement();
                await DisplayAlert("温馨提示", "请允许使用GPS定位权限，否则无法使用该app", "知道了");
                OpenAgreement();
            }
        }

        private async void btnNotAgree_Clicked(object sender, EventArgs e)
        {
            // Declining works the same way: the overlay is hidden, the user is warned, and the
            // overlay is shown again.
            CloseAgreement();
            await DisplayAlert("温馨提示", "请在接受我们的服务前同意《遛了么服务协议》和《隐私政策》的全部条款", "知道了");
            OpenAgreement();
        }

        /// <summary>
        /// The background and the agreement grid are always shown or hidden together.
        /// </summary>
        private void OpenAgreement()
        {
            bxvPrivacyBg.IsVisible = true;
            gdPrivacy.IsVisible = true;
        }

        private void CloseAgreement()
        {
            bxvPrivacyBg.IsVisible = false;
            gdPrivacy.IsVisible = false;
 
        }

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
