/*
 * A modal page that searches chat groups by name and lets the signed-in user join one. Each edit
 * of the search bar trims the text and passes it to LoadGroupList, which asks the app's web API
 * for matching groups, turns each JSON entry into a GroupModel and binds the new collection to the
 * list view. A row button carries a chat group ID. Its handler posts an add-member request for the
 * login name to the Tencent IM REST endpoint and, on an OK status, appends that ID to the user's
 * AddedGroups string on the app's own server. Other buttons close this page or open AddPet.
 */
using System;
using System.Runtime.Serialization.Json;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Collections.ObjectModel;
using System.Net.Http;
using Xamarin.Essentials;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography.X509Certificates;
using ImageCircle.Forms.Plugin.Abstractions;


using ObroTia.Utils;
using ObroTia.Models;

namespace ObroTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SearchGroup : ContentPage
    {
        /// <summary>
        /// A new collection is built on each successful search rather than edited in place, so the
        /// list view is rebound each time.
        /// </summary>
        public ObservableCollection<GroupModel> GroupModelList { get; set; }
        public void LoadGroupList(string SearchGroupName)
        {
            // Empty input binds a fresh empty collection and skips the API call entirely.
            if (string.IsNullOrEmpty(SearchGroupName))
            {
                GroupModelList = new ObservableCollection<GroupModel>();
                this.lvUserList.ItemsSource = GroupModelList;
                return;
            }
            // When the response is "[]", or parses to no entries, the method returns early and the
            // previous results stay bound.
            string BackMsg = WebAPI.CallGetWebAPI_String("GetChatGroupListBySearchGroupName", "?GroupName=" + SearchGroupName, "GET");
            if (BackMsg == "[]")
            {
                return;
            }
            JArray ResponseJArray = JArray.Parse(BackMsg);
            if (ResponseJArray.Count == 0) //対象データが見つかりません
            {
                return;
            }
            else //見つかった場合
            {
                GroupModelList = new ObservableCollection<GroupModel>();
                for (int i = 0; i < ResponseJArray.Count; i++)
                {
                    // Each field is read by key and converted with ToString, so every entry is
                    // expected to carry all five keys.
                    GroupModel groupModel = new GroupModel()
                    {
                        ID = ResponseJArray[i]["ID"].ToString(),
                        ChatGroupID = ResponseJArray[i]["ChatGroupID"].ToString(),
                        TIMGroupID = ResponseJArray[i]["TIMGroupID"].ToString(),
                        GroupName = ResponseJArray[i]["GroupName"].ToString(),
                        FaceUrl = ResponseJArray[i]["FaceUrl"].ToString()
                    };
                    GroupModelList.Add(groupModel);
                }

                this.lvUserList.ItemsSource = GroupModelList;
            }

        }
        /// <summary>
        /// Filled from preferences in the constructor; the join handler reads "LoginName" and takes
        /// the phone number from the fetched user record instead.
        /// </summary>
        private string G_PhoneNumber = string.Empty;

        public SearchGroup()
        {
            InitializeComponent();
            btnNavBack.Source = ImageSource.FromResource("ObroTia.Images.circleleft.png");
            G_PhoneNumber = Preferences.Get("LoginUser_PhoneNumber", "");
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        //*******************************************************
        // ナビバーボタン　　戻るボタン
        //
        private async void BtnNavBack_Clicked(System.Object sender, System.EventArgs e)
        {
            await Navigation.PopModalAsync();
        }

        //***********************************************************
        // 新規ペットを追加ボタン
        //
        private async void btnAddPet_Clicked(System.Object sender, System.EventArgs e)
        {
            await Navigation.PushModalAsync(new AddPet());
        }

        //***********************************************************
        // 検索バーの入力が変更のとき
        //
        private void SbUserLoginName_TextChanged(System.Object sender, TextChangedEventArgs e)
        {
            // Trimming makes a search of only spaces count as empty, which clears the list.
            string txtGroupName = this.sbUserLoginName.Text.Trim();
            LoadGroupList(txtGroupName);
        }

        //***********************************************************
        // ユーザー情報を取得と表示
        //
        private async void BtnUserInfo_Clicked(System.Object sender, System.EventArgs e)
        {
            // The row's chat group ID arrives through the button's CommandParameter.
            string chatGroupID = ((Button)sender).CommandParameter.ToString();
            string loginName = Preferences.Get("LoginName", "");

            //TIMGroupのメンバーに追加されるかどうか
            //ここでで入力したパラメータをJOSN形式の文字列に変換
            int random = new Random().Next();
            string sdkAppId = "YOUR_SDK_APP_ID";
            int curr = Convert.ToInt32((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0)).TotalSeconds);

            // Builds the body {"GroupId": id, "MemberList": [{"Member_Account": loginName}]}.
            JArray MemberList = new JArray();
            JObject MemberList_0 = new JObject();
            MemberList_0.Add("Member_Account", loginName);
            MemberList.Add(MemberList_0);

            JObject RequestJO = new JObject();
            RequestJO.Add("GroupId", chatGroupID);
            RequestJO.Add("MemberList", MemberList);

            string urlUserSig = "YOUR_ADMIN_USERSIG";
            // The query string names the app, the admin identifier and its signature, plus a new
            // random number for each call.
            string url = "https://console.tim.qq.com/v4/group_open_http_svc/add_group_member?sdkappid=" + sdkAppId + "&identifier=admin&usersig=" + urlUserSig + "&random=" + random.ToString() + "&contenttype=json";

            //送信してみる
            JObject BackMsg = WebAPI.CallPostThirdPartWebAPI(url, "POST", RequestJO);
            // Only an ActionStatus of "OK" goes on to update the app's server; any other status
            // ends the handler with no message.
            string CheckCode = BackMsg["ActionStatus"].ToString();
            if (CheckCode == "OK")
            {
                JObject json = WebAPI.CallGetWebAPI("GetUserByLoginName", "?LoginName=" + loginName, "GET");
                //グループリストを更新する処理　start*******************
                string Str_AddedGroups = (string)json["AddedGroups"];

                // AddedGroups holds IDs each followed by "|", e.g. "12|34|". Joining group 56
                // gives "12|34|56|"; if "56|" already appears, the string is left unchanged.
                if (Str_AddedGroups.IndexOf(chatGroupID + "|") == -1)
                {
                    Str_AddedGroups = Str_AddedGroups + chatGroupID + "|";
                }

                //もし加入したら
                JObject RequestJO2 = new JObject();
                RequestJO2.Add("PhoneNumber", json["PhoneNumber"].ToString());
                RequestJO2.Add("AddedGroups", Str_AddedGroups);
                // The update is keyed by the phone number from the fetched record, and its result
                // is not read before the alert is shown.
                WebAPI.CallPostWebAPI("UpdateUserGroupList", "POST", RequestJO2);
                //グループリストを更新する処理　end*******************

                await DisplayAlert("提示", "已加入聊天群！", "ok");
            }
        }

        //***********************************************************
        //　リストビューのアイテムが選択されたとき
        //
        private async void LvUserList_ItemTapped(System.Object sender, ItemTappedEventArgs e)
        {
        }
    }
}
