/*
 * Shows the current user's friend-request messages as a refreshable list. LoadFriendRequestList
 * fetches the messages for the saved login name, looks up the other party of each one, and builds
 * display rows sorted newest first. It runs on every appearance and on pull-to-refresh. Tapping a
 * row marks that message read on the server. A friend-add request addressed to this user also
 * opens the FriendRequest page, with the sender's user ID and message ID stored in shared state
 * for that page to read. Going back by button or hardware key sends "BackToMsg" before closing
 * this modal page.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.ObjectModel;
using ObroTia.Models;
using ObroTia.Utils;
using Xamarin.Essentials;
using ObroTia.Global;

using Xamarin.Forms;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Xamarin.Essentials;
using Xamarin.Forms.Xaml;
using System.Linq;
using LeoJHarris.FormsPlugin.Abstractions;

namespace ObroTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AllFriendRequest : ContentPage
    {
        /// <summary>
        /// Rebuilt by each load and set as the list's ItemsSource after sorting, so rows are never
        /// added to the shown collection.
        /// </summary>
        public ObservableCollection<ObroTia.Models.MsgModel> MsgModelList { get; set; }

        /// <summary>
        /// Fetches requests for the saved login name and builds one row per entry. With no login
        /// name it returns early, leaving the empty label shown.
        /// </summary>
        public void LoadFriendRequestList()
        {
            this.IsBusy = true;
            NoMsg.IsVisible = true;
            lvRemarkList.IsVisible = false;

            // An empty login name means no logged-in user, so no request is made.
            string strLoginName = Preferences.Get("LoginName", "");
            if (strLoginName == "")
            {
                this.IsBusy = false;
                lvRemarkList.IsRefreshing = false;
                return;
            }

            string strCallResult = WebAPI.CallGetWebAPI_String("GetFriendRequests", "?LoginName="+strLoginName, "GET");
            // The raw response text is compared with the literal "[]", so an empty array with any
            // whitespace would not match and would take the parsing path.
            if (strCallResult == "[]")
            {
                NoMsg.IsVisible = true;
                lvRemarkList.IsVisible = false;
                this.IsBusy = false;
                lvRemarkList.IsRefreshing = false;
                return;
            }
            else
            {
                NoMsg.IsVisible = false;
                lvRemarkList.IsVisible = true;
                JArray jAry = (JArray)JsonConvert.DeserializeObject(strCallResult);

                MsgModelList = new ObservableCollection<MsgModel>();
                for (int i = 0; i < jAry.Count; i++)
                {
                    string strPhone = string.Empty;

                    // A message's other party depends on its direction: if this user is the
                    // recipient, the avatar and nickname come from the sender, otherwise from the
                    // recipient.
                    if (strLoginName == jAry[i]["ToAccount"].ToString())//别人发给我的消息
                    {
                        strPhone = jAry[i]["FromAccount"].ToString();
                    }
                    else//我发出的消息
                    {
                        strPhone = jAry[i]["ToAccount"].ToString();
                    }

                    // One extra lookup per row, keyed by the other party's account value sent as a
                    // phone number.
                    JObject jUser = Utils.WebAPI.CallGetWebAPI("GetUserByPhoneNumber", "?PhoneNumber=" + strPhone, "GET");
                    string strUserID = (string)jUser["ObroTiaUserID"];
                    string strAvatar = (string)jUser["AvatarUrl"];
                    string strNickName = (string)jUser["NickName"];
                    string strTime = (string)jAry[i]["AddedTime"];
                    DateTime dtMsg = DateTime.Parse(strTime);
                    // The default label is the local short date plus the time of day. The checks
                    // below replace it with a day word for today, yesterday or the day before. For
                    // example, a message added yesterday at 14:05:30 shows as the yesterday label
                    // followed by 14:05:30. The three checks compare different dates, so at most
                    // one applies.
                    strTime = dtMsg.Date.ToShortDateString() + " " + dtMsg.TimeOfDay.ToString();
                    if (dtMsg.Date == DateTime.Now.Date)//今天，显示时分秒
                    {
                        strTime = "今天 " + dtMsg.TimeOfDay.ToString();
                    }
                    if (dtMsg.Date == DateTime.Now.Date.AddDays(-1))//昨天，显示时分秒
                    {
                        strTime = "昨天 " + dtMsg.TimeOfDay.ToString();
                    }
                    if (dtMsg.Date == DateTime.Now.Date.AddDays(-2))//前天，显示时分秒
                    {
                        strTime = "前天 " + dtMsg.TimeOfDay.ToString();
                    }

                    string strUnReadCount = string.Empty;
                    Boolean bHaveNewMsg = true;
                    // IsRead must parse as a boolean, or Boolean.Parse throws. An unread message
                    // shows a count of "1" and is flagged as new. A read message shows "0".
                    if (!Boolean.Parse(jAry[i]["IsRead"].ToString()))//未读
                    {
                        bHaveNewMsg = true;
                        strUnReadCount = "1";
                    }
                    else
                    {
                        bHaveNewMsg = false;
                        strUnReadCount = "0";
                    }

                    string strMsgContent = string.Empty;
                    string strMsgType = jAry[i]["MsgMatter"].ToString(); 
                    // Any other MsgMatter value leaves the content empty.
                    if (strMsgType == "FriendAdd")
                    {
                        strMsgContent = "想加你为好友";
                    }
                    if (strMsgType == "FriendAgree")
                    {
                        strMsgContent = "通过了你的加好友请求";
                    }
                    if (strMsgType == "FriendDisagree")
                    {
                        strMsgContent = "拒绝了你的加好友请求";
                    }

                    MsgModel Model = new MsgModel()
                    {
                        ID = jAry[i]["ID"].ToString(),
                        MsgID = jAry[i]["MsgID"].ToString(),
                        PhoneNumber = jAry[i]["PhoneNumber"].ToString(),
                        MsgContent = strMsgContent,
                        MsgType = jAry[i]["MsgType"].ToString(),
                        MsgMatter = jAry[i]["MsgMatter"].ToString(),
                        FromAccount = jAry[i]["FromAccount"].ToString(),
                        ToAccount = jAry[i]["ToAccount"].ToString(),
						MomentsID = jAry[i]["MomentsID"].ToString(),
						AvatarUrl = "http://media.example/upload/user/" + strUserID + "/" + strAvatar + ".jpg",
                        AddedTime = dtMsg,
                        AddedTimeString = strTime,
                        NickName = strNickName,
                        UnReadCount = strUnReadCount,
						HaveNewMsg = bHaveNewMsg
                    };
                    MsgModelList.Add(Model);
                }

                // Sorts the rows by AddedTime, newest first, into a new collection.
                MsgModelList = new ObservableCollection<MsgModel>(MsgModelList.OrderByDescending(Item => Item.AddedTime));
                lvRemarkList.ItemsSource = MsgModelList;
            }
            // Reached only when rows were built, so the list is shown. The empty and no-login
            // paths return earlier.
            this.IsBusy = false;
            NoMsg.IsVisible = false;
            lvRemarkList.IsVisible = true;
            lvRemarkList.IsRefreshing = false;
        }

        private string G_PhoneNumber = string.Empty;

        public AllFriendRequest()
        {
            InitializeComponent();

            // Read again in OnAppearing and on each tap, so a change to the preference is picked
            // up later.
            G_PhoneNumber = Preferences.Get("LoginUser_PhoneNumber", "");
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            G_PhoneNumber = Preferences.Get("LoginUser_PhoneNumber", "");

            // Reloads every time the page appears, including when the FriendRequest page pops back
            // to it.
            LoadFriendRequestList();
        }

        async void btnAddPet_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushModalAsync(new AddPet());
        }

        async void LvRemarkList_ItemTapped(System.Object sender, Xamarin.Forms.ItemTappedEventArgs e)
        {
            ObroTia.Models.MsgModel Item = e.Item as ObroTia.Models.MsgModel;

            //set as read
            JObject jParam = new JObject();
            jParam.Add("MsgID", Item.MsgID);

            // Every tapped message is marked read, whatever its type, before the friend-add check.
            Utils.WebAPI.CallPostWebAPI("UpdateMsgRead", "POST", jParam);

            G_PhoneNumber = Preferences.Get("LoginUser_PhoneNumber", "");

            // Only a friend-add request sent to the logged-in user opens the request page. Other
            // rows are only marked read.
            if (Item.MsgMatter == "FriendAdd" && Item.ToAccount == Preferences.Get("LoginName", ""))
            {
                JObject jFromUser = Utils.WebAPI.CallGetWebAPI("GetUserByPhoneNumber", "?PhoneNumber=" + Item.FromAccount, "GET");
                string strUserID = (string)jFromUser["ObroTiaUserID"];

                // FriendRequest gets its target from these two values rather than from constructor
                // arguments, so both must be set before it is pushed.
                Preferences.Set("CurrViewUserID", strUserID);
                AppGlobalState.CurrRequestFriendMsgID = Item.MsgID;
                await Navigation.PushModalAsync(new FriendRequest());
            }
        }

        /// <summary>
        /// The load resets IsRefreshing on each path, which ends the pull-to-refresh spinner.
        /// </summary>
        void LvRemarkList_Refreshing(System.Object sender, System.EventArgs e)
        {
            LoadFriendRequestList();
        }

        async void NaviBack()
        {
            // The message is sent before the page closes, so subscribers get it while this page is
            // still on the stack.
            MessagingCenter.Send<AllFriendRequest>(this, "BackToMsg");
            await Navigation.PopModalAsync();
        }
        protected override bool OnBackButtonPressed()
        {
            NaviBack();
            // Returning true stops the platform's default back action, so the app always leaves
            // through NaviBack.
            return true;
        }

        async void BtnNavBack_Clicked(object sender, EventArgs e)
        {
            NaviBack();
        }

    }
}
