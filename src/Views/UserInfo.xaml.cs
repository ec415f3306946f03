/*
 * Shows the profile of the user whose ID is stored in Preferences under "CurrViewUserID",
 * reloading it when the page is built and each time it appears while logged in. LoadUserInfo fills
 * fields that the button handlers share. G_SelToID, taken from LoginName, drives the friend
 * checks, add and delete, and the chat target. Going back clears the stored ID, notifies a web
 * API, resets AppGlobalState.UserPageOpenNum and pops the modal page. Sending a message posts the
 * chat target and opens a ChatC2C page only when none is open.
 */
using System;
using System.Collections.Generic;
using Xamarin.Essentials;
using Newtonsoft.Json.Linq;
using ObroTia.Utils;
using ObroTia.Global;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObroTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UserInfo : ContentPage
    {
        private string G_MyID;
        private string G_CurrViewUserID;

        // 发消息的对话ID
        private string G_SelToID = string.Empty;

        // 登录手机号
        private string G_MyPhoneNumber = string.Empty;
        /// <summary>
        /// Phone number of the viewed user, handed to AppGlobalState.ChatOtherPhoneNum before the
        /// chat page opens.
        /// </summary>
        private string G_CurrViewUserPhoneNumber = string.Empty;

        public UserInfo()
        {
            InitializeComponent();

            if (Preferences.Get("UserLogin", false))
            {
                LoadUserInfo();
            }
        }

        /// <summary>
        /// Reloading on every appearance lets the button visibility reflect friend changes made
        /// while other pages were on top.
        /// </summary>
        protected override void OnAppearing()
        {
            if (Preferences.Get("UserLogin", false))
            {
                LoadUserInfo();
            }
        }

        public void LoadUserInfo()
        {
            G_MyPhoneNumber = Preferences.Get("LoginUser_PhoneNumber", "");
            G_MyID = Preferences.Get("UserID", "");

            string CurrViewUserID = Preferences.Get("CurrViewUserID", "");
            G_CurrViewUserID = CurrViewUserID;
            // An empty ID returns before any lookup, leaving labels and G_SelToID as a previous
            // load set them.
            if (CurrViewUserID == "")
            {
                return;
            }

            JObject jUserInfo = UserUtils.GetUserInfoDetail(CurrViewUserID);

            string AvatarUrl = (string)jUserInfo["AvatarUrl"];

            G_CurrViewUserPhoneNumber = (string)jUserInfo["PhoneNumber"];

            // A stored avatar name becomes a server URL built from the user ID plus ".jpg";
            // otherwise the bundled placeholder is shown.
            if (!string.IsNullOrEmpty(AvatarUrl))
            {
                cimgUserHead.Source = "http://pet.example/upload/user/" + CurrViewUserID + "/" + AvatarUrl + ".jpg";
            }
            else
            {
                cimgUserHead.Source = "blank_user.png";
            }

            lblNickName.Text = (string)jUserInfo["NickName"];

            lblGender.Text = (string)jUserInfo["Gender"];

            // Age is the difference of calendar years, less one until this year's birthday, e.g.
            // born 2015-12-01, viewed 2020-08-30 gives "4岁".
            // DateTime.Parse throws if Birthday is missing or unparseable.
            DateTime dtBirthday = DateTime.Parse((string)jUserInfo["Birthday"]);
            lblBirthday.Text = (DateTime.Now.Year - dtBirthday.Year - (DateTime.Now.Date < dtBirthday.Date.AddYears(DateTime.Now.Year - dtBirthday.Year) ? 1 : 0)).ToString() + "岁";

            lblLabels.Text = (string)jUserInfo["Labels"];

            // Unlike the string casts above, which yield null for a missing key, ToString here
            // throws if LoginName is absent.
            G_SelToID = jUserInfo["LoginName"].ToString();

            // On your own profile both friend buttons are hidden and messaging stays available;
            // the early return skips the friend check.
            if (UserUtils.IsCurrentViewUserIsMe())
            {
                // 查看的是我自己
                gdAddFriend.IsVisible = false;
                gdDelFriend.IsVisible = false;
                gdSendMsg.IsVisible = true;
                return;
            }
            if (UserUtils.IsMyFriend(G_SelToID))
            {
                gdAddFriend.IsVisible = false;
                gdDelFriend.IsVisible = true;
                gdSendMsg.IsVisible = true;
            }
            else
            {
                gdAddFriend.IsVisible = true;
                gdDelFriend.IsVisible = false;
                gdSendMsg.IsVisible = false;
            }
        }

        // 返回
        private async void NavBack()
        {
            // Clearing the stored ID makes any later LoadUserInfo return early until another user
            // is selected.
            Preferences.Remove("CurrViewUserID");
            // 调用WebAPI告知结束查看当前用户
            string LoginUser_PhoneNumber = Preferences.Get("LoginUser_PhoneNumber", "");
            string QueryString = "?phoneNumber=" + LoginUser_PhoneNumber;
            WebAPI.CallGetWebAPI("GetCurrentViewUserIDEmpty", QueryString, "GET");

            // The counter is set to zero outright rather than decremented.
            AppGlobalState.UserPageOpenNum = 0;
            await Navigation.PopModalAsync();
        }

        // Android顶部菜单 返回
        private async void ToolbarItem_Clicked(object sender, EventArgs e)
        {
            // NavBack is async void, so this handler returns without waiting for the page to pop.
            NavBack();
        }

        // IOS上的返回
        private async void BtnNavBack_Clicked(object sender, EventArgs e)
        {
            NavBack();
        }

        // 加为好友
        private async void BtnAddFriend_Clicked(object sender, System.EventArgs e)
        {
            if (!Preferences.Get("UserLogin", false))
                return;

            // If the request fails, no alert is shown and the buttons stay as they are.
            if (UserUtils.AddMyFriendRequest(G_SelToID))
            {
                // 发送请求成功
                await DisplayAlert("已发送请求", "如果对方同意，你们就可以对话了", "知道了");
            }

            return;
        }

        // 删除好友
        private async void BtnDelFriend_Clicked(object sender, System.EventArgs e)
        {
            if (!Preferences.Get("UserLogin", false))
                return;

            // Friendship is checked again before deleting. On success the buttons switch to the
            // stranger layout and the page closes; otherwise nothing changes.
            if (UserUtils.IsMyFriend(G_SelToID))
            {
                if (UserUtils.DeleteMyFriend(G_SelToID))
                {
                    gdAddFriend.IsVisible = true;

                    gdDelFriend.IsVisible = false;
                    gdSendMsg.IsVisible = false;
                    NavBack();
                    return;
                }
            }

            return;
        }

        private async void BtnSendMsg_Clicked(object sender, System.EventArgs e)
        {
            if (!Preferences.Get("UserLogin", false))
                return;

            JObject jPost = new JObject();
            jPost.Add("PhoneNumber", G_MyPhoneNumber);
            jPost.Add("SelToID", G_SelToID);
            jPost.Add("SelType", "C2C");
            // Records the viewed user's LoginName as the current C2C chat target for this phone
            // number before the chat opens.
            WebAPI.CallPostWebAPI("UpdateSelToID", "POST", jPost);

            // The open-page counter stops a second chat page from being stacked. It is incremented
            // and the message timer is disabled before the push.
            if (AppGlobalState.ChatPageOpenNum < 1)
            {
                // 跳到聊天页面
                AppGlobalState.ChatOtherPhoneNum = G_CurrViewUserPhoneNumber;
                AppGlobalState.pTimerMsg.Enabled = false;
                AppGlobalState.ChatPageOpenNum++;
                await Navigation.PushModalAsync(new ChatC2C());
            }
        }
    }
}
