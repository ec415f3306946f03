/*
 * Searches users by login name as the search bar text changes: each change fetches a JSON array
 * from a web API, maps every element to a FriendModel and binds the results to the list view.
 * Tapping a row or a user button stores that user's ID in Preferences under "CurrViewUserID" and
 * then opens a UserInfo page modally.
 */
using Newtonsoft.Json.Linq;
using System.Collections.ObjectModel;
using ObroTia.Utils;
using ObroTia.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using Newtonsoft.Json;
using System;


namespace ObroTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SearchUser : ContentPage
    {
        public ObservableCollection<FriendModel> FriendModelList { get; set; }

        /// <summary>
        /// Filled from Preferences when the page is built.
        /// </summary>
        string G_PhoneNumber = string.Empty;

        public SearchUser()
        {
            InitializeComponent();
            sbUserLoginName.Text = string.Empty;
            G_PhoneNumber = Preferences.Get("LoginUser_PhoneNumber", "");
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        public void LoadUserList(string SearchLoginName)
        {
            // Each path builds a new collection and rebinds it, so earlier results never stay on
            // screen.
            if(string.IsNullOrEmpty(SearchLoginName))
            {
                FriendModelList = new ObservableCollection<FriendModel>();
                lvUserList.ItemsSource = FriendModelList;
                return;
            }
            // Runs on every text change, so each keystroke sends one request.
            string strResult = WebAPI.CallGetWebAPI_String("GetUserListByLoginName", "?LoginName=" + SearchLoginName, "GET");
            // A literal "[]" is caught before parsing; the Count check below still catches an
            // empty array written in another form.
            if(strResult == "[]")
            {
                FriendModelList = new ObservableCollection<FriendModel>();
                lvUserList.ItemsSource = FriendModelList;
                return;
            }
            JArray jary = JArray.Parse(strResult);
            if(jary.Count == 0)
            {
                FriendModelList = new ObservableCollection<FriendModel>();
                lvUserList.ItemsSource = FriendModelList;
                return;
            }
            FriendModelList = new ObservableCollection<FriendModel>();
            for (int i = 0; i < jary.Count; i++)
            {
                // The avatar address joins a fixed base path, the user's ObroTiaUserID as a folder
                // and the stored AvatarUrl name with a ".jpg" suffix.
                FriendModel u = new FriendModel
                {
                    ID = jary[i]["ID"].ToString(),
                    FriendID = jary[i]["ObroTiaUserID"].ToString(),
                    FriendNickName = jary[i]["NickName"].ToString(),
                    FriendLoginName = jary[i]["LoginName"].ToString(),
                    AvatarUrl = "http://files.example/upload/user/" + jary[i]["ObroTiaUserID"].ToString() + "/" + jary[i]["AvatarUrl"].ToString() + ".jpg"
                };
                FriendModelList.Add(u);
            }
            lvUserList.ItemsSource = FriendModelList;
        }

        async private void BtnNavBack_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }

        private void SbUserLoginName_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Blank or whitespace-only input reaches the empty branch of LoadUserList, which
            // clears the old results.
            string strNickName = (sbUserLoginName.Text ?? string.Empty).Trim();
            LoadUserList(strNickName);
        }

        async private void BtnUserInfo_Clicked(object sender, EventArgs e)
        {
            var v = (Button)sender;
            // Writes the same Preferences key as a row tap, before the UserInfo page is created.
            Preferences.Set("CurrViewUserID", v.CommandParameter.ToString());
            await Navigation.PushModalAsync(new UserInfo());
        }

        async private void LvUserList_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            // Takes the tapped row's FriendModel and stores its FriendID, which holds the API's
            // ObroTiaUserID.
            var v = e.Item as FriendModel;
            Preferences.Set("CurrViewUserID", v.FriendID);
            await Navigation.PushModalAsync(new UserInfo());
        }
    }
}
