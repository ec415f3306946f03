/*
 * Shows the profile of the user stored under the "CurrViewUserID" preference and lets the
 * logged-in user accept or refuse that user's friend request. Accepting goes through
 * UserUtils.AgreeFriendRequest; refusing posts a "FriendDisagree" message to AddMsg. Both close
 * the modal page.
 */
using System;
using Xamarin.Essentials;
using Newtonsoft.Json.Linq;
using ObroTia.Utils;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObroTia.Views
{
    /// <summary>
    /// 同意或拒绝一个好友请求。AllFriendRequest sets the requester (Pref "CurrViewUserID") and
    /// marks the request read before it pushes this page modally.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FriendRequest : ContentPage
    {
        // 请求者的手机号（即登录名，好友列表里存的就是它）
        private string G_RequestUserPhoneNumber = string.Empty;

        public FriendRequest()
        {
            InitializeComponent();

            // The profile is loaded only for a logged-in user. Otherwise the fields keep what the
            // XAML sets, and G_RequestUserPhoneNumber stays empty.
            if (Preferences.Get("UserLogin", false))
            {
                LoadUserInfo();
            }
        }

        public void LoadUserInfo()
        {
            string CurrViewUserID = Preferences.Get("CurrViewUserID", "");
            // With no requester id, nothing is loaded.
            if (CurrViewUserID == "")
            {
                return;
            }

            JObject jUserInfo = UserUtils.GetUserInfoDetail(CurrViewUserID);

            string AvatarUrl = (string)jUserInfo["AvatarUrl"];

            // Both Agree and Disagree identify the requester by this phone number.
            G_RequestUserPhoneNumber = (string)jUserInfo["PhoneNumber"];

            // The avatar address is built from the user id and the AvatarUrl name; without a name,
            // the placeholder image is used.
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
            lblLabels.Text = (string)jUserInfo["Labels"];
        }

        // 返回
        private async void BtnNavBack_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }

        // 同意
        private async void BtnAgree_Clicked(object sender, EventArgs e)
        {
            // If the user is not logged in, the button does nothing and the page stays open.
            if (!Preferences.Get("UserLogin", false))
                return;

            // false when both sides already have each other as friends: nothing to tell then.
            if (UserUtils.AgreeFriendRequest(G_RequestUserPhoneNumber))
            {
                await DisplayAlert("已同意", "你们已经是好友了，可以对话了", "知道了");
            }
            // The page closes whether or not the alert was shown.
            await Navigation.PopModalAsync();
        }

        // 拒绝
        private async void BtnDisagree_Clicked(object sender, EventArgs e)
        {
            if (!Preferences.Get("UserLogin", false))
                return;

            // The current user's phone number is sent both as PhoneNumber and as FromAccount, and
            // the requester is the ToAccount.
            string PhoneNumber = Preferences.Get("LoginUser_PhoneNumber", "");
            var PostData = new JObject();
            PostData.Add("PhoneNumber", PhoneNumber);
            PostData.Add("MsgContent", "");
            PostData.Add("MsgType", "TIMTextElem");
            PostData.Add("MsgMatter", "FriendDisagree");
            PostData.Add("FromAccount", PhoneNumber);
            PostData.Add("ToAccount", G_RequestUserPhoneNumber);
            // Guid.Empty is sent because this message is not tied to any moment.
            PostData.Add("MomentsID", Guid.Empty);
            WebAPI.CallPostWebAPI("AddMsg", "POST", PostData);

            await Navigation.PopModalAsync();
        }
    }
}
