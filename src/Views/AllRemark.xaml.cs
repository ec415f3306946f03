/*
 * Shows the signed-in user's comment and like notifications in a list, and opens the related
 * moments page when one is tapped. LoadRemarkList fetches the notifications for the stored login
 * name, looks up the other party of each with a second web call, builds a MsgModel per entry and
 * binds the list sorted newest first. OnAppearing and pull-to-refresh both rerun that load. A tap
 * posts a read update and stores the moments ID in AppGlobalState before pushing RemarkList, and
 * both back actions pop this modal page.
 */
using System;
using Xamarin.Forms;
using Xamarin.Essentials;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Stormlion.PhotoBrowser;
using System.Net.Http;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.MultiSelectListView;
using System.Collections.ObjectModel;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Linq;
using ObroTia.Utils;
using AiForms.Effects;
using ObroTia.Global;
using ObroTia.Models;

namespace ObroTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AllRemark : ContentPage
    {
        /// <summary>
        /// Phone number from preferences; it is read again in OnAppearing and on each tap so it
        /// follows the current login.
        /// </summary>
        private String G_PhoneNumber = String.Empty;
        public AllRemark()
        {
            InitializeComponent();
            G_PhoneNumber = Preferences.Get("LoginUser_PhoneNumber", "");
        }
        public ObservableCollection<MsgModel> MsgModelList { get; set; }
        /// <summary>
        /// Runs synchronously and makes one user lookup per notification, so N notifications cost
        /// N+1 web calls before the list appears; each return path clears IsBusy and IsRefreshing
        /// so a pull-to-refresh spinner stops.
        /// </summary>
        public void LoadRemarkList()
        {
            this.IsBusy = true;
            NoMsg.IsVisible = true;
            lvRemarkList.IsVisible = false;
            string MyLoginName = Xamarin.Essentials.Preferences.Get("LoginName", "");

            // With no stored login name no request is made and the empty-state label stays
            // visible.
            if (MyLoginName == "")
            {
                this.IsBusy = false;
                this.lvRemarkList.IsRefreshing = false;
                return;
            }
            string pRemark = WebAPI.CallGetWebAPI_String("GetFriendsComments", "?LoginName="+MyLoginName, "GET");
            // Only a literal "[]" response counts as empty; anything else goes on to JSON parsing.
            if (pRemark == "[]")
            {
                NoMsg.IsVisible = true;
                lvRemarkList.IsVisible = false;
                this.IsBusy = false;
                this.lvRemarkList.IsRefreshing = false;
                return;
            }
            NoMsg.IsVisible = false;
            lvRemarkList.IsVisible = true;

            // The cast expects the response to be a top-level JSON array.
            JArray jaTemp = (JArray)JsonConvert.DeserializeObject(pRemark);
            MsgModelList = new ObservableCollection<MsgModel>();
            for (int i = 0; i < jaTemp.Count; i++)
            {
                string searchUserPhoneNumber = String.Empty;
                // The looked-up user is the other party: if the login name "A" is the ToAccount
                // and FromAccount is "B", B is fetched; otherwise the ToAccount is fetched.
                if (MyLoginName == jaTemp[i]["ToAccount"].ToString())
                {
                    searchUserPhoneNumber = jaTemp[i]["FromAccount"].ToString();
                }
                else
                {
                    searchUserPhoneNumber = jaTemp[i]["ToAccount"].ToString();
                }

                JObject jUser = WebAPI.CallGetWebAPI("GetUserByPhoneNumber", "?PhoneNumber=" + searchUserPhoneNumber, "GET");

                string OtherUserID = (string)jUser["ObroTiaUserID"];
                string OtherAvatarUrl = (string)jUser["AvatarUrl"];
                string OtherNickName = (string)jUser["NickName"];

                string temp_AddedTime = (string)jaTemp[i]["AddedTime"];
                // The label defaults to short date plus time of day; the three checks below
                // replace it with a day-relative prefix for today, one day back or two days back,
                // so an entry from yesterday at 14:05 becomes that prefix plus "14:05:00". At most
                // one check can match.
                DateTime mAddedTime = DateTime.Parse(temp_AddedTime);
                temp_AddedTime = mAddedTime.Date.ToShortDateString() + " " + mAddedTime.TimeOfDay.ToString();
                if (mAddedTime.Date == DateTime.Now.Date)
                {
                    temp_AddedTime = "今天 " + mAddedTime.TimeOfDay.ToString();
                }
                if (mAddedTime.Date == DateTime.Now.Date.AddDays(-1))
                {
                    temp_AddedTime = "昨天 " + mAddedTime.TimeOfDay.ToString();
                }
                if (mAddedTime.Date == DateTime.Now.Date.AddDays(-2))
                {
                    temp_AddedTime = "前天 " + mAddedTime.TimeOfDay.ToString();
                }
                string UnReadCount = String.Empty;
                bool HaveNewMsg = true;
                // An unread notification counts as exactly one unread item and sets HaveNewMsg; a
                // read one shows "0".
                if (bool.Parse(jaTemp[i]["IsRead"].ToString()) == false)
                {
                    HaveNewMsg = true;
                    UnReadCount = "1";
                }
                else
                {
                    HaveNewMsg = false;
                    UnReadCount = "0";
                }


                // Avatar and nickname come from the other party's lookup, while all other fields
                // are copied from the notification itself.
                MsgModel oModel = new MsgModel()
                {
                    ID = jaTemp[i]["ID"].ToString(),
                    MsgID = jaTemp[i]["MsgID"].ToString(),
                    PhoneNumber = jaTemp[i]["PhoneNumber"].ToString(),
                    MsgContent = jaTemp[i]["MsgContent"].ToString(),
                    MsgType = jaTemp[i]["MsgType"].ToString(),
                    MsgMatter = jaTemp[i]["MsgMatter"].ToString(),
                    FromAccount = jaTemp[i]["FromAccount"].ToString(),
                    ToAccount = jaTemp[i]["ToAccount"].ToString(),
                    MomentsID = jaTemp[i]["MomentsID"].ToString(),
                    AvatarUrl = $"http://pet.example/upload/user/{OtherUserID}/{OtherAvatarUrl}.jpg",
                    AddedTime = mAddedTime,
                    AddedTimeString = temp_AddedTime,
                    NickName = OtherNickName,
                    UnReadCount = UnReadCount,
                    HaveNewMsg = HaveNewMsg


                };
                MsgModelList.Add(oModel);
            }
            // Sorting by the parsed AddedTime, not the display string, keeps newest first; the
            // sorted copy replaces the collection before it is bound below.
            MsgModelList = new ObservableCollection<MsgModel>(MsgModelList.OrderByDescending(Item => Item.AddedTime));

            lvRemarkList.ItemsSource = MsgModelList;
            this.IsBusy = false;
            NoMsg.IsVisible = false;
            lvRemarkList.IsVisible = true;
            this.lvRemarkList.IsRefreshing = false;
        }
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            G_PhoneNumber = Preferences.Get("LoginUser_PhoneNumber", "");
            LoadRemarkList();
        }
        private async void btnAddPet_Clicked(object sender, EventArgs e)
        {
            
                
                await Navigation.PushModalAsync(new AddPet());
            
            
        }
        private async void LvRemarkList_ItemTapped(object sender, ItemTappedEventArgs e)
        {

            MsgModel oMsgModel = e.Item as MsgModel;

            JObject jUpdate = new JObject();

            jUpdate.Add("MsgID", oMsgModel.MsgID);
            // The read update is posted before navigating, but the tapped item keeps its unread
            // display until LoadRemarkList runs again.
            WebAPI.CallPostWebAPI("UpdateMsgRead", "POST", jUpdate);
            
            JObject jGetMsg = new JObject();
            G_PhoneNumber = Preferences.Get("LoginUser_PhoneNumber", "");
            
            jGetMsg.Add("PhoneNumber", G_PhoneNumber);
            // Remark and LikeIt both set the shared moments ID and open RemarkList; any other
            // MsgMatter is only marked read.
            if (oMsgModel.MsgMatter == "Remark")
            {
                AppGlobalState.CurrMomentsID = oMsgModel.MomentsID;
                await Navigation.PushModalAsync(new RemarkList());
            }
            if (oMsgModel.MsgMatter == "LikeIt")
            {
                AppGlobalState.CurrMomentsID = oMsgModel.MomentsID;
                await Navigation.PushModalAsync(new RemarkList());
            }
            
        }

        private void LvRemarkList_Refreshing(object sender, EventArgs e)
        {
            LoadRemarkList();
        }

        async void NaviBack()
        {

            string MyLoginName = Preferences.Get("LoginUser_PhoneNumber", "");
            string phoneNumber = "?phoneNumber=" + MyLoginName;


            await Navigation.PopModalAsync();
        }
        protected override bool OnBackButtonPressed()
        {
            // Returning true suppresses the default back handling, so the page closes only through
            // NaviBack's PopModalAsync.
            NaviBack();
            return true;
        }
        private async void BtnNavBack_Clicked(object sender, EventArgs e)
        {
            NaviBack();
            
        }
    }
}
