/*
 * Shows the signed-in user's friends and lets the user remove or open one. The friend list is a
 * '|'-terminated string of login names held in the user's AddedFriends field: LoadFriendList reads
 * it, fetches each name's record and binds the results to lvFriendList. Both delete handlers
 * rebuild that string without one name, post it back with the stored phone number and reload the
 * list on success. Opening a friend stores their user ID under the preference key CurrViewUserID,
 * then pushes a UserInfo page.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ObroTia.Models;
using ObroTia.Utils;

namespace ObroTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FriendList : ContentPage
    {
        /// <summary>
        /// 宠友模型列表
        /// </summary>
        public ObservableCollection<FriendModel> FriendModelList { get; set; }

        /// <summary>
        /// 加载我的宠友列表
        /// </summary>
        public void LoadFriendList()
        {
            // Both requests in this method run synchronously on the caller's thread, one for the
            // user's detail and then one per friend.
            var strCurrUserID = Preferences.Get("UserID", "");

            var strFriendList = WebAPI.CallGetWebAPI_String("GetUserInfoDetail", "?UserID=" + strCurrUserID, "GET");
            // An empty reply returns before the visibility switches below, so the list and the
            // NoFriends view keep their previous state.
            if(strFriendList == "[]")
            {
                return;
            }
            var jsonTokenUserDetail = JObject.Parse(strFriendList);
            // Each name is followed by '|': "tom|ann|" splits into "tom", "ann" and "", and
            // dropping the last item leaves two names. An empty value splits into one "" and ends
            // with zero names.
            var jsonVals = jsonTokenUserDetail["AddedFriends"].ToString() ?? string.Empty;
            var FriendNameList = jsonVals.Split('|').ToList();
            FriendNameList.Remove(FriendNameList.Last());
            if (FriendNameList.Count == 0)
            {
                this.NoFriends.IsVisible = true;
                lvFriendList.IsVisible = false;
                return;
            }
            else
            {
                this.NoFriends.IsVisible = false;
                lvFriendList.IsVisible = true;
            }
            // A new collection is built on every load and replaces the ListView's ItemsSource as a
            // whole, so rows from an earlier load are not kept.
            FriendModelList = new ObservableCollection<FriendModel>();
            for (var i = 0; i < FriendNameList.Count; i++)
            {
                var jsonTokenUser = WebAPI.CallGetWebAPI("GetUserByLoginName", "?LoginName=" + FriendNameList[i], "GET");
                // FriendID takes the ObroTiaUserID field, not ID. The avatar URL is that ID as a
                // folder plus the AvatarUrl value with ".jpg" appended.
                var FriendModel = new FriendModel
                {
                    ID = jsonTokenUser["ID"].ToString(),
                    FriendID = jsonTokenUser["ObroTiaUserID"].ToString(),
                    FriendNickName = jsonTokenUser["NickName"].ToString(),
                    FriendLoginName = jsonTokenUser["LoginName"].ToString(),
                    AvatarUrl = "http://images.example/upload/user/" + jsonTokenUser["ObroTiaUserID"].ToString() + "/" + jsonTokenUser["AvatarUrl"].ToString() + ".jpg"

                };
                FriendModelList.Add(FriendModel);
            }
            lvFriendList.ItemsSource = FriendModelList;
        }

        /// <summary>
        /// Read once in the constructor and sent as PhoneNumber with every friend-list update.
        /// </summary>
        string G_PhoneNumber = string.Empty;
        public FriendList()
        {
            // InitializeComponent must run before LoadFriendList, which sets NoFriends and
            // lvFriendList.
            InitializeComponent();
            G_PhoneNumber = Preferences.Get("LoginUser_PhoneNumber", "");
            LoadFriendList();
        }

        protected override void OnAppearing()
        {
            // The list is not reloaded here, so it only refreshes at construction or after a
            // successful delete.
            base.OnAppearing();            
        }

        private async void BtnNavBack_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();            
        }

        private async void btnAddPet_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushModalAsync(new AddPet());                      
        }
        private void LvPetList_ItemAppearing(object sender, ItemVisibilityEventArgs e)
        {
        }                     

        private void MiDel_Clicked(object sender, EventArgs e)
        {
            // The menu item's CommandParameter must be the friend's login name, since it is
            // matched directly against AddedFriends.
            var strFriendLoginName = (sender as MenuItem).CommandParameter as string;
            var strCurrUserID = Preferences.Get("UserID", "");
            if (strCurrUserID == "")
            {
                return;
            }
            var jsonTokenUserDetail = WebAPI.CallGetWebAPI("GetUserInfoDetail", "?UserID=" + strCurrUserID, "GET");
            // Removal depends on the '|' separators: "a|b|" minus "a|" gives "b|". A leading '|'
            // is added for the match and dropped after it, so only the whole name is removed and a
            // name that ends another name leaves that name intact.
            var strFriendsVals = ("|" + jsonTokenUserDetail["AddedFriends"].ToString()).Replace("|" + strFriendLoginName + "|", "|").Substring(1);

            JObject jsonTokenFriendList = new JObject();
            jsonTokenFriendList.Add("PhoneNumber", G_PhoneNumber);
            jsonTokenFriendList.Add("AddedFriends", strFriendsVals);
            // On failure the list is left unchanged and nothing is shown to the user.
            var jsonRes = WebAPI.CallPostWebAPI("UpdateUserFriendList", "POST", jsonTokenFriendList);
            if ((bool)jsonRes["IsSuccess"])
            {
                LoadFriendList();
            }
        }

        private async void BtnDel_Clicked(object sender, EventArgs e)
        {
            var btnDel = (Button)sender;
            // This button's CommandParameter is a user ID, so the friend's record is fetched to
            // get the login name for the match and the nickname for the sheet title.
            var FriendID = btnDel.CommandParameter as string;
            var jsonTokenFriendDetail = WebAPI.CallGetWebAPI("GetUserInfoDetail", "?UserID=" + FriendID, "GET");           
            if(jsonTokenFriendDetail == null)
            {
                return;
            }
            var strFriendLoginName = jsonTokenFriendDetail["LoginName"].ToString();
            var  strFriendNickName = jsonTokenFriendDetail["NickName"].ToString();
            // Cancelling returns "取消" (or null if dismissed), which matches neither branch below,
            // so nothing happens.
            var strActionResult = await DisplayActionSheet(strFriendNickName, "取消", null, "查看该宠友", "删除该宠友");
            if (strActionResult == "删除该宠友")
            {
                var strCurrUserID = Preferences.Get("UserID", "");
                if (strCurrUserID == "")
                {
                    return;
                }
                var jsonTokenUserDetail = WebAPI.CallGetWebAPI("GetUserInfoDetail", "?UserID=" + strCurrUserID, "GET");
                // With "tom|ann|" and "ann": "|tom|ann|" becomes "|tom|", then "tom|". A name not
                // in the list leaves the value unchanged, and it is still posted.
                var strFriendsVals = ("|" + jsonTokenUserDetail["AddedFriends"].ToString()).Replace("|" + strFriendLoginName + "|", "|").Substring(1);

                JObject jsonTokenFriendList = new JObject();
                jsonTokenFriendList.Add("PhoneNumber", G_PhoneNumber);
                jsonTokenFriendList.Add("AddedFriends", strFriendsVals);
                var jsonRes = WebAPI.CallPostWebAPI("UpdateUserFriendList", "POST", jsonTokenFriendList);
                if ((bool)jsonRes["IsSuccess"])
                {
                    LoadFriendList();
                }
            }
            if(strActionResult == "查看该宠友")
            {
                // The viewed ID goes through preferences, the same key the item-tap handler sets.
                Preferences.Set("CurrViewUserID", FriendID);
                await Navigation.PushModalAsync(new UserInfo());
            }

        }

        private async void LvFriendList_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            var FriendModel = e.Item as FriendModel;
            // Fails if the tapped item is not a FriendModel, because the null check is missing
            // before FriendID is read.
            Preferences.Set("CurrViewUserID", FriendModel.FriendID);
            await Navigation.PushModalAsync(new UserInfo());
        }
    }    
}
