/*
 * Shows one moment's pictures and remarks, and lets the signed-in user post a new remark. Each
 * time the page appears, LoadMomentPicList fetches the moment to bind its picture list.
 * LoadRemarksList then fetches the moment again to record its owner, loads the remarks, and looks
 * up each commenter's profile. The posting handler sends that stored owner name as the recipient
 * and reloads the list afterwards. Leaving the page calls a server endpoint, clears
 * AppGlobalState.RemarkListLoaded and the picture binding, then pops the modal.
 */
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using ObroTia.Global;
using ObroTia.Models;
using ObroTia.Utils;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace ObroTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RemarkList : ContentPage
    {
        /// <summary>
        /// Filled by LoadRemarksList and sent as ToAccount when posting; it stays empty if that
        /// method returned early (no login or moment not found).
        /// </summary>
        String strMomentOwnerLoginName = String.Empty;
        /// <summary>
        ///  评论列表模型数组
        /// </summary>
        public ObservableCollection<RemarkModel> RemarksModelList { get; set; }

        /// <summary>
        /// 朋友圈图片列表
        /// </summary>
        public ObservableCollection<PicModel> ImagesList { get; set; }

        /// <summary>
        /// 加载显示朋友圈图片列表
        /// </summary>
        public void LoadMomentPicList()
        {
            var currMomentsID = AppGlobalState.CurrMomentsID;
            // CallGetWebAPI yields the moment as a JObject, or null when no usable moment comes
            // back.
            var jMoment = WebAPI.CallGetWebAPI("GetMoment", "?MomentsID=" + currMomentsID, "GET");

            // A null moment hides the pictures and the remark area and shows the NoMoment
            // placeholder instead.
            if (jMoment == null)
            {
                this.NoMoment.IsVisible = true;
                this.cvPics.IsVisible = false;
                this.gdRemark.IsVisible = false;               
                return;//发生了jarray转化错误
            }
            var str_MomentsPics = jMoment["MomentsPics"].ToString();
            // MomentsPics is a '|'-separated list of image names, and the loop below skips the
            // last piece. "a|b|" splits into three pieces and yields pictures a and b, while a
            // single name with no '|' yields no pictures at all.
            var pics = str_MomentsPics.Split('|');

            // A fresh collection is built on every call and then rebound, so repeated appearances
            // do not accumulate pictures.
            this.ImagesList = new ObservableCollection<PicModel>();

            if (pics.Length > 1)
            {
                for (int i = 0; i < pics.Length - 1; i++ )
                {
                    this.ImagesList.Add(new PicModel { PicUrl = "http://img.example/upload/moments/" + pics[i] + ".jpg" });
                }
            }

            cvPics.ItemsSource = ImagesList;
        }

        /// <summary>
        /// 加载显示 评论
        /// </summary>
        public void LoadRemarksList()
        {
            // Without a stored LoginName the method returns before touching the list or the owner
            // name.
            if (Xamarin.Essentials.Preferences.Get("LoginName", "") == "")
            {
                return;//没有登录，无权限查看
            }
            var currMomentsID = AppGlobalState.CurrMomentsID;
            var jMoment = WebAPI.CallGetWebAPI("GetMoment", "?MomentsID=" + currMomentsID, "GET");//获取动态详情，以便的到动态所属帐号

            if (jMoment == null)
            {
                this.NoMoment.IsVisible = true;
                this.cvPics.IsVisible = false;
                this.gdRemark.IsVisible = false;               
                return;//发生了jarray转化错误
            }
            // The owner's LoginName becomes ToAccount for every displayed remark and for any
            // remark posted from this page.
            strMomentOwnerLoginName = jMoment["LoginName"].ToString();// 记录该动态是哪个帐号提交的

            String str_remarkslist = WebAPI.CallGetWebAPI_String("GetRemarkListByMomentsID", "?MomentsID=" + currMomentsID, "GET");

            // This is an exact text comparison with "[]", so any other response text goes on to be
            // parsed as a JArray.
            if (str_remarkslist == "[]")
            {
                NoRemarks.IsVisible = true;
                lvRemarksList.IsVisible = false;
            }
            else
            {
                NoRemarks.IsVisible = false;
                lvRemarksList.IsVisible = true;
                var jr = (JArray)JsonConvert.DeserializeObject(str_remarkslist);

                this.RemarksModelList = new ObservableCollection<RemarkModel>();
                for (int i = 0; i < jr.Count; i++)
                {
                    var PhoneNumber = jr[i]["PhoneNumber"].ToString();
                    // One profile request is made per remark, so N remarks cost N lookups on top
                    // of the moment and remark-list requests.
                    JObject jouser = WebAPI.CallGetWebAPI("GetUserByPhoneNumber", "?PhoneNumber=" + PhoneNumber, "GET");
                    string ObroTiaUserID = (string)jouser["ObroTiaUserID"];
                    string NickName = (string)jouser["NickName"];
                    string AvatarUrl = (string)jouser["AvatarUrl"];

                    var addtime = jr[i]["AddedTime"].ToString();

                    // The three date checks are independent. A remark added yesterday at 14:05:30
                    // becomes "昨天 14:05:30", and dates older than two days keep the server's raw
                    // string.
                    var fromDate = DateTime.Parse(addtime);

                    if (fromDate.Date == DateTime.Now.Date)
                    {
                        addtime = "今天 " + fromDate.TimeOfDay.ToString();
                    }
                    if (fromDate.Date == DateTime.Now.Date.AddDays(-1))
                    {
                        addtime = "昨天 " + fromDate.TimeOfDay.ToString();
                    }
                    if (fromDate.Date == DateTime.Now.Date.AddDays(-2))
                    {
                        addtime = "前天 " + fromDate.TimeOfDay.ToString();
                    }

                    // Users with no stored avatar name get the bundled blank_user.png.
                    string AvatarUrlString = string.Empty;
                    if (!string.IsNullOrEmpty(AvatarUrl))
                        AvatarUrlString = "http://img.example/upload/user/" + ObroTiaUserID + "/" + AvatarUrl + ".jpg";
                    else
                        AvatarUrlString = "blank_user.png";

                    // FromAccount and UserID both hold the commenter's ObroTiaUserID, while
                    // ToAccount holds the moment owner's LoginName.
                    RemarkModel remark = new RemarkModel()
                    {
                        ID = jr[i]["ID"].ToString(),
                        NickName = NickName,
                        MsgID = jr[i]["MsgID"].ToString(),
                        MsgContent = jr[i]["MsgContent"].ToString(),
                        AvatarUrl = AvatarUrlString,
                        AddedTime = addtime,
                        FromAccount = ObroTiaUserID,
                        ToAccount = strMomentOwnerLoginName,//被评论者，即此动态的原始发布者：LoginName 
                        UserID = ObroTiaUserID,//评论者                        
                    };
                    this.RemarksModelList.Add(remark);
                }
                lvRemarksList.ItemsSource = RemarksModelList;
                // Ends the pull-to-refresh spinner and flags the list as loaded for other code
                // that reads AppGlobalState.
                lvRemarksList.IsRefreshing = false;
                AppGlobalState.RemarkListLoaded = true;
            }
        }



        public RemarkList()
        {
            InitializeComponent();

            MessagingCenter.Subscribe<AllMsg>(this, "LoadPicListAndRemarkList", (sender) =>
            {
            });

        }
        /// <summary>
        /// Both lists are refetched on every appearance, including when returning from the UserInfo
        /// modal.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            this.LoadMomentPicList();
            this.LoadRemarksList();
        }



        private async void NaviBack()
        {
            string strphone = Xamarin.Essentials.Preferences.Get("LoginUser_PhoneNumber", "");
            string strpost = "?phoneNumber=" + strphone;

            // Sends the signed-in user's phone number to GetSelToIDEmpty before the local state is
            // cleared.
            WebAPI.CallGetWebAPI("GetSelToIDEmpty", strpost, "GET");

            AppGlobalState.RemarkListLoaded = false;
            this.ImagesList = null;
            cvPics.ItemsSource = null;

            await Navigation.PopModalAsync();
        }

        protected override bool OnBackButtonPressed()
        {
            NaviBack();
            // Returning true suppresses the default back handling, because NaviBack pops the modal
            // itself.
            return true;
        }

        private async void BtnNavBack_Clicked(object sender, EventArgs e)
        {
            NaviBack();
        }
        private void lvFriendRemarksList_ItemTapped(object sender, ItemTappedEventArgs e)
        {

        }

        void lvFriendRemarksList_ItemAppearing(object sender, ItemVisibilityEventArgs e)
        {
            var news = e.Item as RemarkModel;
        }

        private void ClickGestureRecognizer_Clicked(object sender, EventArgs e)
        {
            Button sdr = (Button)sender;
        }

        private async void Button_Clicked(object sender, EventArgs e)
        {
            Button sdr = (Button)sender;

            // The tapped button's CommandParameter is stored under CurrViewUserID in preferences
            // before the UserInfo page is pushed.
            Preferences.Set("CurrViewUserID", sdr.CommandParameter.ToString());

            await Navigation.PushModalAsync(new UserInfo());
        }

        private void btnAddRemark_Clicked(object sender, EventArgs e)
        {
            // Empty or whitespace-only input shows an alert and sends nothing.
            if (string.IsNullOrWhiteSpace(editRemarkToAdd.Text))
            {
                DisplayAlert("提示", "评论内容不能为空", "知道了");
                return;
            }

            var input_msg = editRemarkToAdd.Text.Trim();
            var phonenumber = Preferences.Get("LoginUser_PhoneNumber", "");// 评论发布者手机号
            var fromaccount = Preferences.Get("LoginName", "");// 评论发布用户LoginName
            string strphone = "?phoneNumber=" + phonenumber;

            var currMomentsID = AppGlobalState.CurrMomentsID;

            JObject jo = new JObject();
            jo.Add("PhoneNumber", phonenumber);
            jo.Add("MsgContent", input_msg);
            jo.Add("MsgType", "TIMTextElem");
            jo.Add("MsgMatter", "Remark");//评论
            jo.Add("FromAccount", fromaccount);
            jo.Add("ToAccount", this.strMomentOwnerLoginName);
            // Guid.Parse throws a FormatException if CurrMomentsID is not GUID text.
            jo.Add("MomentsID", Guid.Parse(currMomentsID));

            var result = WebAPI.CallPostWebAPI("AddRemark", "POST", jo);
            // On success the editor is cleared, the list is reloaded from the server and scrolled
            // to the last remark without animation. Otherwise nothing on the page changes.
            if ((bool)result["IsSuccess"])
            {
                //评论成功
                editRemarkToAdd.Text = "";
                AppGlobalState.RemarkListLoaded = false;
                this.LoadRemarksList();
                lvRemarksList.ScrollTo(RemarksModelList.Last(), ScrollToPosition.End, false);
            }
        }


    }
}
