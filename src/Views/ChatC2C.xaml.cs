/*
 * Shows a one-to-one chat page that pulls its messages from a web API and keeps them in
 * MsgModelList, oldest at the top and newest at the bottom. When the page appears, a shared delay
 * timer starts a single load of both users' profiles and the latest ten messages. A 500 ms timer
 * then polls for newer messages and appends them, and pull-to-refresh fetches older ones and
 * inserts them at the top. G_LastNewMsgTime and G_LastOldMsgTime mark the newest and oldest loaded
 * message times and serve as the cursors for those queries. Sending posts the message and then
 * polls at once, and leaving the page stops both timers and detaches their handlers.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System.Web;
using System.Security.Cryptography;
using SkiaSharp;

namespace ObroTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChatC2C : ContentPage
    {
        bool G_AllOldMsgLoaded = false;
        /// <summary>
        /// Set by LoadMsg. While it is false, each appearance of the page re-enables the delayed
        /// first load; once true, later appearances rely on polling only.
        /// </summary>
        bool G_FirstMsgLoaded = false;

        private string G_FromAccount_UserID = string.Empty;
        private string G_FromAccount_AvatarUrl = string.Empty;
        private string G_FromAccount_NickName = string.Empty;

        private string G_ToAccount_UserID = string.Empty;
        private string G_ToAccount_AvatarUrl = string.Empty;
        private string G_ToAccount_NickName = string.Empty;

        private string G_MyLoginName = string.Empty;
        private string G_OtherLoginName = string.Empty;

        /// <summary>
        /// Time of the newest loaded message, used as the cursor for "after" queries. Until a load
        /// returns messages, it holds the page's construction time.
        /// </summary>
        private DateTime G_LastNewMsgTime = System.DateTime.Now;
        /// <summary>
        /// Time of the oldest loaded message, used as the cursor for "before" queries when paging
        /// back.
        /// </summary>
        private DateTime G_LastOldMsgTime = System.DateTime.Now;

        private string G_PhoneNumber = string.Empty;

        /// <summary>
        /// Static, so every instance of this page shares one 500 ms polling timer. OnAppearing
        /// starts it and NaviBack stops it.
        /// </summary>
        public static System.Timers.Timer pTimerChat = new System.Timers.Timer(500);

        public ObservableCollection<Models.MsgModel> MsgModelList { get; set; }

        public ChatC2C()
        {
            InitializeComponent();
            
            //重置消息列表
            MsgModelList = new ObservableCollection<Models.MsgModel>();


            editMsgToSend.Text = string.Empty;

            // The global delay timer is set up disabled here. OnAppearing enables it, and the
            // handler turns it off again on its first tick, so the initial load runs once per
            // enabling even though AutoReset is true.
            Global.AppGlobalState.pTimerForLoadC2CMsgListDelay.Enabled = false;
            Global.AppGlobalState.pTimerForLoadC2CMsgListDelay.AutoReset = true;
            Global.AppGlobalState.pTimerForLoadC2CMsgListDelay.Elapsed += DetectingLoadC2CMsgListDelay;
        }

        private void DetectingLoadC2CMsgListDelay(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Disabling the timer before doing any work stops the AutoReset timer from firing
            // again while the load is running.
            Global.AppGlobalState.pTimerForLoadC2CMsgListDelay.Enabled = false;

            // System.Timers.Timer raises Elapsed on a pool thread, so the profile lookups and list
            // updates are marshalled to the UI thread.
            Device.BeginInvokeOnMainThread(async () =>
            {
                aiMsgLoading.IsVisible = true;
                aiMsgLoading.IsRunning = true;
                MsgLoading.IsVisible = true;

                // Without a stored login phone number there is nothing to query, so the load stops
                // here.
                string myLoginName = Preferences.Get("LoginUser_PhoneNumber", "");
                if (myLoginName == "")
                {
                    return;
                }
                G_PhoneNumber = myLoginName;

                // 运行单个账号登陆时，直接从APP.settings中获取;
                G_MyLoginName = Preferences.Get("LoginName", "");


                string param = "?PhoneNumber=" + G_PhoneNumber;

                // GetSelToID returns both SelToID and SelType. SelType decides below whether the
                // title shows the other user's nickname.
                JObject jSelType = Utils.WebAPI.CallGetWebAPI("GetSelToID", param, "GET");
                G_OtherLoginName = jSelType["SelToID"].ToString();
                // The value kept is the other party's phone number from AppGlobalState. It becomes
                // ToAccount in every message query on this page.
                G_OtherLoginName = Global.AppGlobalState.ChatOtherPhoneNum;

                //查询我的头像
                JObject jObroTiaUser = Utils.WebAPI.CallGetWebAPI("GetUserByPhoneNumber", param, "GET");

                // Only my own profile stops the load; a null profile for the other user (unknown or
                // deleted) leaves their name and avatar empty.
                if (jObroTiaUser == null)
                {
                    return;
                }

                // These three values feed the avatar URL and nickname of messages whose
                // FromAccount matches G_MyLoginName.
                G_FromAccount_UserID = ((string)jObroTiaUser["ObroTiaUserID"]);
                G_FromAccount_AvatarUrl = ((string)jObroTiaUser["AvatarUrl"]);
                G_FromAccount_NickName = ((string)jObroTiaUser["NickName"]);

                //查询对方聊天头像

                param = "?PhoneNumber=" + Global.AppGlobalState.ChatOtherPhoneNum;
                jObroTiaUser = Utils.WebAPI.CallGetWebAPI("GetUserByPhoneNumber", param, "GET");

                // The null-conditional access leaves these null when the other profile is missing.
                // The IsNullOrEmpty checks later then fall back to blank_user.png.
                G_ToAccount_UserID = ((string)jObroTiaUser?["ObroTiaUserID"]);
                G_ToAccount_AvatarUrl = ((string)jObroTiaUser?["AvatarUrl"]);
                G_ToAccount_NickName = ((string)jObroTiaUser?["NickName"]);

                //查询最新消息
                if (jSelType["SelType"].ToString() == "C2C")
                {
                    lblTitle.Text = G_ToAccount_NickName;
                }
                // Passing the current time fetches the ten most recent messages before now.
                LoadMsg(System.DateTime.Now);

                //隐藏等待加载
                aiMsgLoading.IsVisible = false;
                aiMsgLoading.IsRunning = false;
                MsgLoading.IsVisible = false;
            });
        }

        //OnAppearing
        protected override void OnAppearing()
        {
            base.OnAppearing();
            if (G_FirstMsgLoaded == false)
            {
                Global.AppGlobalState.pTimerForLoadC2CMsgListDelay.Enabled = true;
            }

            // The handler is added on every appearance and removed in NaviBack; removing it first
            // keeps repeated appearances from attaching it more than once.
            pTimerChat.Elapsed -= DetectingChat;
            pTimerChat.Elapsed += DetectingChat;
            pTimerChat.AutoReset = true;
            pTimerChat.Enabled = true;
        }


        //加载最新消息
        private async void LoadMsg(System.DateTime LastMsgTime)
        {
            // Reference moment for the timestamp the server expects. Only whole seconds after it
            // are sent.
            DateTime MyLocalTimeToFix = new DateTime(1970, 1, 1, 8, 0, 0, 0);

            //转换日期为Unix时间戳
            string unixTimeStampString = ((LastMsgTime.Ticks - MyLocalTimeToFix.Ticks) / 10000000).ToString();


            JObject jObjetParam = new JObject();

            jObjetParam.Add("FromAccount", G_MyLoginName);
            jObjetParam.Add("ToAccount", G_OtherLoginName);
            jObjetParam.Add("AddedTime", unixTimeStampString);
            // Page size of ten messages. TimeDirection "before" asks for messages older than
            // AddedTime.
            jObjetParam.Add("Count", 10);
            jObjetParam.Add("TimeDirection", "before");

            string strMsgListJson = Utils.WebAPI.CallPostWebAPI_String("FindChatMsgList", "POST", jObjetParam);
            JArray jaMsgList = (JArray)JsonConvert.DeserializeObject(strMsgListJson);

            // The server returns the newest message first, so element 0 becomes the new-message
            // cursor and the last element becomes the old-message cursor. On an empty result both
            // keep their previous values.
            if (jaMsgList.Count > 0)
            {
                G_LastNewMsgTime = DateTime.Parse(jaMsgList[0]["AddedTime"].ToString());
                //获得时间最早的那一个
                G_LastOldMsgTime = DateTime.Parse(jaMsgList[jaMsgList.Count - 1]["AddedTime"].ToString());
            }


            // A first load replaces whatever the list held instead of adding to it.
            MsgModelList.Clear();

            for (int i = 0; i < jaMsgList.Count; i++)
            {
                //返回结果是时间和顺序和正常的恰好相反，需要反着来
                int index = jaMsgList.Count - i - 1;

                DateTime ddtime = DateTime.Parse((string)jaMsgList[index]["AddedTime"]);

                // A message from today is shown as "今天" plus the time of day, for example "今天
                // 14:05:30". Any other day shows the short date plus the time. TimeSpan.ToString
                // adds a fractional part when the seconds have one.
                string stringTime = ddtime.ToShortDateString() + " " + ddtime.TimeOfDay.ToString();

                if (ddtime.Date == System.DateTime.Now.Date)
                {
                    stringTime = "今天" + " " + ddtime.TimeOfDay.ToString();
                }

                bool IsFromAccount = false;
                bool IsToAccount = false;
                string AvatarUrl = string.Empty;

                // A message counts as mine only when its FromAccount equals G_MyLoginName. Every
                // other message is treated as coming from the other party and gets their avatar.
                if (G_MyLoginName == jaMsgList[index]["FromAccount"].ToString())
                {
                    IsFromAccount = true;
                    IsToAccount = false;

                    if (!string.IsNullOrEmpty(G_FromAccount_AvatarUrl))
                    {
                        // The avatar URL is built from the sender's user ID and avatar name with a
                        // .jpg suffix. An empty avatar name uses the bundled blank_user.png
                        // instead.
                        AvatarUrl = "http://pet.example/upload/user/" + G_FromAccount_UserID + "/" + G_FromAccount_AvatarUrl + ".jpg";
                    }
                    else
                    {
                        AvatarUrl = "blank_user.png";
                    }
                }
                else
                {
                    IsFromAccount = false;
                    IsToAccount = true;

                    if (!string.IsNullOrEmpty(G_ToAccount_AvatarUrl))
                    {
                        AvatarUrl = "http://pet.example/upload/user/" + G_ToAccount_UserID + "/" + G_ToAccount_AvatarUrl + ".jpg";
                    }
                    else
                    {
                        AvatarUrl = "blank_user.png";
                    }
                }

                // MsgID is filled from the MomentsID field, not from ID. IsFromAccount and
                // IsToAccount are always opposite, which lets the template pick a side.
                Models.MsgModel item = new Models.MsgModel
                {
                    ID = jaMsgList[index]["ID"].ToString(),
                    MsgID = jaMsgList[index]["MomentsID"].ToString(),
                    PhoneNumber = jaMsgList[index]["PhoneNumber"].ToString(),
                    OtherPhoneNumber = Global.AppGlobalState.ChatOtherPhoneNum,
                    MsgContent = jaMsgList[index]["MsgContent"].ToString(),
                    MsgType = jaMsgList[index]["MsgType"].ToString(),
                    MsgMatter = jaMsgList[index]["MsgMatter"].ToString(),
                    FromAccount = jaMsgList[index]["FromAccount"].ToString(),
                    ToAccount = jaMsgList[index]["ToAccount"].ToString(),
                    MomentsID = jaMsgList[index]["MomentsID"].ToString(),
                    AvatarUrl = AvatarUrl,
                    AddedTime = ddtime,
                    AddedTimeString = stringTime,
                    NickName = G_FromAccount_NickName,
                    UnReadCount = "0",
                    HaveNewMsg = true,
                    IsFromAccount = IsFromAccount,
                    IsToAccount = IsToAccount,
                };
                MsgModelList.Add(item);
            }


            // Binding the ObservableCollection lets later Add and Insert calls from polling and
            // paging show up without binding again.
            lvChatC2CList.ItemsSource = MsgModelList;

            lvChatC2CList.IsRefreshing = false;

            // Set even when no messages came back, so returning to the page does not repeat the
            // delayed first load.
            G_FirstMsgLoaded = true;

            if(MsgModelList.Count == 0)
            {
                return;
            }

            // Jumps to the newest message without animation. The empty check above avoids calling
            // Last on an empty list.
            lvChatC2CList.ScrollTo(MsgModelList.Last<Models.MsgModel>(), ScrollToPosition.End, false);
        }
        //加载新消息
        private async void LoadNewMsg(System.DateTime LastNewMsgTime)
        {
            DateTime MyLocalTimeToFix = new DateTime(1970, 1, 1, 8, 0, 0, 0);

            //转换日期为Unix时间戳
            string unixTimeStampString = ((LastNewMsgTime.Ticks - MyLocalTimeToFix.Ticks) / 10000000).ToString();

            JObject jObjetParam = new JObject();

            jObjetParam.Add("FromAccount", G_MyLoginName);
            jObjetParam.Add("ToAccount", G_OtherLoginName);
            jObjetParam.Add("AddedTime", unixTimeStampString);
            jObjetParam.Add("Count", 10);
            // "after" asks for messages newer than AddedTime. Because the cursor is cut to whole
            // seconds, the server decides whether messages in that same second come back.
            jObjetParam.Add("TimeDirection", "after");

            string strMsgListJson = Utils.WebAPI.CallPostWebAPI_String("FindChatMsgList", "POST", jObjetParam);
            JArray jaMsgList = (JArray)JsonConvert.DeserializeObject(strMsgListJson);

            for (int i = 0; i < jaMsgList.Count; i++)
            {
                //反着来
                int index = jaMsgList.Count - i - 1;


                DateTime ddtime = DateTime.Parse((string)jaMsgList[index]["AddedTime"]); ;

                string stringTime = ddtime.ToShortDateString() + " " + ddtime.TimeOfDay.ToString();

                if (ddtime.Date == System.DateTime.Now.Date)
                {
                    stringTime = "今天" + " " + ddtime.TimeOfDay.ToString();
                }

                bool IsFromAccount = false;
                bool IsToAccount = false;
                string AvatarUrl = string.Empty;

                if (G_MyLoginName == jaMsgList[index]["FromAccount"].ToString())
                {
                    IsFromAccount = true;
                    IsToAccount = false;

                    if (!string.IsNullOrEmpty(G_FromAccount_AvatarUrl))
                    {
                        AvatarUrl = "http://pet.example/upload/user/" + G_FromAccount_UserID + "/" + G_FromAccount_AvatarUrl + ".jpg";
                    }
                    else
                    {
                        AvatarUrl = "blank_user.png";
                    }
                }
                else
                {
                    IsFromAccount = false;
                    IsToAccount = true;

                    if (!string.IsNullOrEmpty(G_ToAccount_AvatarUrl))
                    {
                        AvatarUrl = "http://pet.example/upload/user/" + G_ToAccount_UserID + "/" + G_ToAccount_AvatarUrl + ".jpg";
                    }
                    else
                    {
                        AvatarUrl = "blank_user.png";
                    }
                }


                Models.MsgModel item = new Models.MsgModel
                {
                    ID = jaMsgList[index]["ID"].ToString(),
                    MsgID = jaMsgList[index]["MomentsID"].ToString(),
                    PhoneNumber = jaMsgList[index]["PhoneNumber"].ToString(),
                    OtherPhoneNumber = Global.AppGlobalState.ChatOtherPhoneNum,
                    MsgContent = jaMsgList[index]["MsgContent"].ToString(),
                    MsgType = jaMsgList[index]["MsgType"].ToString(),
                    MsgMatter = jaMsgList[index]["MsgMatter"].ToString(),
                    FromAccount = jaMsgList[index]["FromAccount"].ToString(),
                    ToAccount = jaMsgList[index]["ToAccount"].ToString(),
                    MomentsID = jaMsgList[index]["MomentsID"].ToString(),
                    AvatarUrl = AvatarUrl,
                    AddedTime = ddtime,
                    AddedTimeString = stringTime,
                    NickName = G_FromAccount_NickName,
                    UnReadCount = "0",
                    HaveNewMsg = true,
                    IsFromAccount = IsFromAccount,
                    IsToAccount = IsToAccount,
                };

                MsgModelList.Add(item);

            }

            //记录刚才获得的聊天消息中最新的那个时间
            if (jaMsgList.Count > 0)
            {
                // Element 0 is the newest message returned, so the next poll starts from it. An
                // empty poll leaves the cursor unchanged.
                G_LastNewMsgTime = DateTime.Parse(jaMsgList[0]["AddedTime"].ToString());
            }

            // Clears the spinner in case a refresh was in progress when this ran.
            lvChatC2CList.IsRefreshing = false;
        }
        //加载旧聊天信息
        private async void LoadOldMsg(System.DateTime LastOldMsgTime)
        {
            DateTime MyLocalTimeToFix = new DateTime(1970, 1, 1, 8, 0, 0, 0);

            //转换日期为Unix时间戳
            string unixTimeStampString = ((G_LastOldMsgTime.Ticks - MyLocalTimeToFix.Ticks) / 10000000).ToString();


            JObject jObjetParam = new JObject();

            jObjetParam.Add("FromAccount", G_MyLoginName);
            jObjetParam.Add("ToAccount", G_OtherLoginName);
            jObjetParam.Add("AddedTime", unixTimeStampString);
            jObjetParam.Add("Count", 10);
            jObjetParam.Add("TimeDirection", "before");

            string strMsgListJson = Utils.WebAPI.CallPostWebAPI_String("FindChatMsgList", "POST", jObjetParam);
            JArray jaMsgList = (JArray)JsonConvert.DeserializeObject(strMsgListJson);

            if (jaMsgList.Count > 0)
            {
                //获得最早时间
                DateTime dd = DateTime.Parse(jaMsgList[jaMsgList.Count - 1]["AddedTime"].ToString());
                // Older messages are added only when the oldest returned message is strictly
                // earlier than the current cursor. A repeated page, or no older messages at all,
                // ends the refresh without adding anything.
                if (dd < G_LastOldMsgTime)
                {
                    G_LastOldMsgTime = dd;
                }
                else
                {
                    lvChatC2CList.IsRefreshing = false;
                    return;
                }
            }
            else
            {
                lvChatC2CList.IsRefreshing = false;
                return;
            }

            // This loop runs forward over the newest-first array and inserts each item at index 0,
            // so the oldest item ends up on top. For example, [t3, t2, t1] inserted before [t4]
            // gives [t1, t2, t3, t4].
            for (int i = 0; i < jaMsgList.Count; i++)
            {
                DateTime ddtime = DateTime.Parse((string)jaMsgList[i]["AddedTime"]);

                string stringTime = ddtime.ToShortDateString() + " " + ddtime.TimeOfDay.ToString();

                if (ddtime.Date == System.DateTime.Now.Date)
                {
                    stringTime = "今天" + " " + ddtime.TimeOfDay.ToString();
                }

                bool IsFromAccount = false;
                bool IsToAccount = false;
                string AvatarUrl = string.Empty;

                if (G_MyLoginName == jaMsgList[i]["FromAccount"].ToString())
                {
                    IsFromAccount = true;
                    IsToAccount = false;

                    if (!string.IsNullOrEmpty(G_FromAccount_AvatarUrl))
                    {
                        AvatarUrl = "http://pet.example/upload/user/" + G_FromAccount_UserID + "/" + G_FromAccount_AvatarUrl + ".jpg";
                    }
                    else
                    {
                        AvatarUrl = "blank_user.png";
                    }

                }
                else
                {
                    IsFromAccount = false;
                    IsToAccount = true;

                    if (!string.IsNullOrEmpty(G_ToAccount_AvatarUrl))
                    {
                        AvatarUrl = "http://pet.example/upload/user/" + G_ToAccount_UserID + "/" + G_ToAccount_AvatarUrl + ".jpg";
                    }
                    else
                    {
                        AvatarUrl = "blank_user.png";
                    }

                }

                Models.MsgModel item = new Models.MsgModel
                {
                    ID = jaMsgList[i]["ID"].ToString(),
                    MsgID = jaMsgList[i]["MomentsID"].ToString(),
                    PhoneNumber = jaMsgList[i]["PhoneNumber"].ToString(),
                    OtherPhoneNumber = Global.AppGlobalState.ChatOtherPhoneNum,
                    MsgContent = jaMsgList[i]["MsgContent"].ToString(),
                    MsgType = jaMsgList[i]["MsgType"].ToString(),
                    MsgMatter = jaMsgList[i]["MsgMatter"].ToString(),
                    FromAccount = jaMsgList[i]["FromAccount"].ToString(),
                    ToAccount = jaMsgList[i]["ToAccount"].ToString(),
                    MomentsID = jaMsgList[i]["MomentsID"].ToString(),
                    AvatarUrl = AvatarUrl,
                    AddedTime = ddtime,
                    AddedTimeString = stringTime,
                    NickName = G_FromAccount_NickName,
                    UnReadCount = "0",
                    HaveNewMsg = true,
                    IsFromAccount = IsFromAccount,
                    IsToAccount = IsToAccount,
                };

                MsgModelList.Insert(0, item);
            }

            // Ends the pull-to-refresh spinner on the path where messages were added. The early
            // returns above clear it themselves.
            lvChatC2CList.IsRefreshing = false;
        }

        /// <summary>
        /// Shared by the hardware back button and both UI back controls. It stops both timers and
        /// removes their handlers so that a popped page no longer polls or loads, then sends
        /// "BackToMsg" through MessagingCenter before closing the modal.
        /// </summary>
        private async void NaviBack()
        {
            lvChatC2CList.IsVisible = false;

            MsgModelList.Clear();

            // Resets the global open-page counter kept in AppGlobalState.
            Global.AppGlobalState.ChatPageOpenNum = 0;
            pTimerChat.Enabled = false;
            pTimerChat.Elapsed -= DetectingChat;

            Global.AppGlobalState.pTimerForLoadC2CMsgListDelay.Enabled = false;
            Global.AppGlobalState.pTimerForLoadC2CMsgListDelay.Elapsed -= DetectingLoadC2CMsgListDelay;

            MessagingCenter.Send<ChatC2C>(this, "BackToMsg");
            await Navigation.PopModalAsync();
        }
        protected override bool OnBackButtonPressed()
        {
            NaviBack();

            // Returning true consumes the back press, so only NaviBack's PopModalAsync closes the
            // page.
            return true;
        }

        private async void ToolbarItem_Clicked(object sender, EventArgs e)
        {
            NaviBack();
        }

        private async void BtnNavBack_Clicked(object sender, EventArgs e)
        {
            NaviBack();
        }

        private void BtnSendMsg_Clicked(object sender, EventArgs e)
        {
            // A message that is only whitespace is refused with an alert and nothing is sent.
            if (editMsgToSend.Text.Trim() == "")
            {
                DisplayAlert("提示", "发送内容不能为空", "知道了");
                return;
            }

            string MsgContent = editMsgToSend.Text.Trim();
            // The editor is cleared before the network calls, so the text is gone even if posting
            // fails.
            editMsgToSend.Text = string.Empty;

            string PhoneNumber = Preferences.Get("LoginUser_PhoneNumber", "");
            string FromAccount = Preferences.Get("LoginName", "");

            string param = "?phoneNumber=" + PhoneNumber;
            // The recipient comes from a fresh GetSelToID lookup for the login phone number, not
            // from G_OtherLoginName.
            JObject jSelType = Utils.WebAPI.CallGetWebAPI("GetSelToID", param, "GET");

            string ToAccount = (string)jSelType["SelToID"];

            string MsgMatter = "ChatC2C";

            JObject jObjetChatC2CMsg = new JObject();

            jObjetChatC2CMsg.Add("PhoneNumber", PhoneNumber);
            jObjetChatC2CMsg.Add("MsgContent", MsgContent);
            jObjetChatC2CMsg.Add("MsgType", "TIMTextElem");
            jObjetChatC2CMsg.Add("MsgMatter", MsgMatter);
            jObjetChatC2CMsg.Add("FromAccount", FromAccount);
            jObjetChatC2CMsg.Add("ToAccount", ToAccount);
            // Guid.Empty marks a plain chat message that has no linked moment.
            jObjetChatC2CMsg.Add("MomentsID", Guid.Empty);

            if (MsgMatter== "ChatC2C")
            {
                Utils.WebAPI.CallPostWebAPI("AddMsg", "POST", jObjetChatC2CMsg);
            }

            //刷新本地消息列表
            LoadNewMsg(G_LastNewMsgTime);

            if (MsgModelList.Count == 0)
            {
                return;
            }

            lvChatC2CList.ScrollTo(MsgModelList.Last<Models.MsgModel>(), ScrollToPosition.End, false);
        }

        private void lvChatC2CList_Refreshing(object sender, EventArgs e)
        {
            // Pulling down pages back in time from the oldest loaded message.
            LoadOldMsg(G_LastOldMsgTime);

            // Turns off auto-scrolling so that polling does not jump back to the bottom while
            // older messages are being read.
            bLast = false;
        }

        /// <summary>
        /// Static flag meaning the newest message is in view. Polling scrolls to the bottom only
        /// while it is true, and ItemAppearing updates it.
        /// </summary>
        static bool bLast = true;
        //自动获取聊天内容
        private void DetectingChat(object sender, System.Timers.ElapsedEventArgs e)
        {
            // The poll runs on the UI thread because it changes the bound collection and scrolls
            // the list.
            Device.BeginInvokeOnMainThread(async () =>
            {
                //读取新消息
                LoadNewMsg(G_LastNewMsgTime);

                // Keeps the view pinned to the newest message only when the user was already at
                // the bottom.
                if(bLast)
                {
                    if (MsgModelList.Count == 0)
                    {
                        return;
                    }

                    lvChatC2CList.ScrollTo(MsgModelList.Last<Models.MsgModel>(), ScrollToPosition.End, false);
                }
            });
        }

        private void lvChatC2CList_ItemAppearing(object sender, ItemVisibilityEventArgs e)
        {
            ObservableCollection < Models.MsgModel > s = this.lvChatC2CList.ItemsSource as ObservableCollection<Models.MsgModel>;

            // Compares by reference against the current last item. Seeing the last item turns
            // auto-scrolling on, and seeing any other item turns it off.
            if (e.Item == s[(s.Count - 1)])
            {
                bLast = true;
            }
            else
            {
                bLast = false;
            }
        }
    }
}
