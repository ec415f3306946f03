/*
 * Shows the logged-in user's message list. The list is rebuilt from web API calls into the shared
 * AppGlobalState.MsgModelList: one row per chat session, plus one summary row for friend requests
 * and one for comments and likes, sorted newest first. A rebuild runs on pull-to-refresh and after
 * a swipe delete. It also runs when the shared one-second timer fires, which the BackToMsg
 * messages from returning pages switch on. Tapping a row marks it read on the server, records the
 * selected peer for chat rows, and opens the page that matches the row's MsgMatter, using
 * AppGlobalState counters so the same modal is not opened twice.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ObroTia.Global;
using ObroTia.Utils;
using ObroTia.Models;
using Xamarin.Essentials;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Plugin.Media;
using Plugin.Media.Abstractions;
using System.Timers;

namespace ObroTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AllMsg : ContentPage
    {
        /// <summary>
        /// Counts OnAppearing calls; nothing shown reads it.
        /// </summary>
        private int G_AppearCount = 0;
        /// <summary>
        /// Set to false only when LoadMsgList runs to its end; the early return for a missing login
        /// name leaves it true.
        /// </summary>
        private bool G_bNeverLoaded = true;

        /// <summary>
        /// Login phone number read at construction; the tap and delete handlers read it from
        /// Preferences again before each use.
        /// </summary>
        private string G_PhoneNumber = String.Empty;

        public AllMsg()
        {
            InitializeComponent();

            // MsgModelList初始为空，后面异步加载
            AppGlobalState.MsgModelList = new ObservableCollection<MsgModel>();
            // Binds the list to the empty shared collection so nothing shows until a load;
            // LoadMsgList later replaces both the global collection and this binding.
            lvMsgList.ItemsSource = AppGlobalState.MsgModelList;

            // 登录者的手机号
            G_PhoneNumber = Preferences.Get("LoginUser_PhoneNumber", "");

            //===========================================================
            // 接收从主页传来的刷新消息指令 LoadMsgToMe
            MessagingCenter.Subscribe<MainPage>(this, "LoadMsgToMe", (sender) =>
            {
                // AllMsg被VIEW的生命周期调用时序混乱，目前未搞明白，总之不调用LoadMsgList
                // 改为从各个页面返回后，刷新消息
                // Do Nothing
            });

            // 用于接收从AllRemark传来的返回刷新消息指令 BackToMsg 
            // 启动定时器加载消息列表
            MessagingCenter.Subscribe<AllRemark>(this, "BackToMsg", (sender) =>
            {
                // Each of the three BackToMsg handlers arms the shared timer with a one-second
                // delay, so the reload runs later in DetectingLoadMsgListDelay and not inside the
                // message callback.
                AppGlobalState.pTimerForLoadMsgListDelay.Interval = 1000;
                AppGlobalState.pTimerForLoadMsgListDelay.Enabled = true;
            }); 
            
            // 用于接收从AllFriendRequest传来的返回刷新消息指令 BackToMsg
            MessagingCenter.Subscribe<AllFriendRequest>(this, "BackToMsg", (sender) =>
            {
                AppGlobalState.pTimerForLoadMsgListDelay.Interval = 1000;
                AppGlobalState.pTimerForLoadMsgListDelay.Enabled = true;
            }); 

            // 用于接收从ChatC2C传来的返回刷新消息指令 BackToMsg
            MessagingCenter.Subscribe<ChatC2C>(this, "BackToMsg", (sender) =>
            {
                AppGlobalState.pTimerForLoadMsgListDelay.Interval = 1000;
                AppGlobalState.pTimerForLoadMsgListDelay.Enabled = true;
            });
            //===========================================================
            // 加载消息列表的定时器，初始关闭
            AppGlobalState.pTimerForLoadMsgListDelay.Enabled = false;
            // AutoReset alone would fire every second, but the Elapsed handler switches the timer
            // off on its first tick, so each enable gives one reload.
            AppGlobalState.pTimerForLoadMsgListDelay.AutoReset = true;
            AppGlobalState.pTimerForLoadMsgListDelay.Elapsed += DetectingLoadMsgListDelay;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Only counts; loading is not done here, as the comment above LoadMsgList explains.
            G_AppearCount = G_AppearCount + 1;
        }

        // 打开一个网络不通的通知页面
        async Task OpenPageNoNetwork()
        {
            // The shared counter guards against a second NoNetwork modal: the push happens only
            // while it is below 1, and the counter is raised before the await.
            if (AppGlobalState.NoNetworkPageOpenNum < 1)
            {
                AppGlobalState.NoNetworkPageOpenNum = AppGlobalState.NoNetworkPageOpenNum + 1;

                await Navigation.PushModalAsync(
                                new NoNetwork());
            }
        }

        // 加载消息列表，不应该用OnAppearing，OnAppearing执行时还不具备加载用户宠物的条件
        public void LoadMsgList()
        {
            // Each WebAPI call returns its result directly, so one request for the chat list, one
            // user lookup per chat row, and two summary requests all run in sequence on the
            // calling thread, which callers keep on the UI thread.
            AppGlobalState.MsgModelList.Clear();

            IsBusy = true;
            aiMsgLoading.IsVisible = true;
            aiMsgLoading.IsRunning = true;
            MsgLoading.IsVisible = true;
           
            // 自己是发送者，别人是接受者
            string ToAccount = Preferences.Get("LoginName", "");
            // With no login name, no request is made and the method returns with the list already
            // cleared.
            if (ToAccount == "")
            {
                return;
            }

            string sGetMsgList = WebAPI.CallGetWebAPI_String("GetMsgListWithUnReadCountByLoginNameV4",
                                                             "?LoginName=" + ToAccount);
                                                     

            // Only the exact text "[]" counts as no chats; the friend-request and comment
            // summaries below are still added.
            if (sGetMsgList == "[]")
            {
                // This sets the empty view early, but the visibility is worked out again from the
                // final count near the end, so a summary row can still make the list visible.
                NoMsg.IsVisible = true;
                lvMsgList.IsVisible = false;

                IsBusy = false;
                aiMsgLoading.IsRunning = false;
                aiMsgLoading.IsVisible = false;
                MsgLoading.IsVisible = false;
                lvMsgList.IsRefreshing = false;
            }
            else
            {
                NoMsg.IsVisible = false;
                lvMsgList.IsVisible = true;
            }

            // The text "[]" parses to an empty JArray, so the loop below does nothing in that
            // case.
            JArray jaGetMsgList = (JArray)JsonConvert.DeserializeObject(sGetMsgList);

            for (int iMsg = 0; iMsg < jaGetMsgList.Count; iMsg = iMsg + 1)
            {
                string sLoginName = String.Empty;
                // Picks the other party. For example, with ToAccount equal to the own login and
                // FromAccount X, sLoginName becomes X; for an outgoing row it becomes the
                // receiver.
                if (ToAccount == jaGetMsgList[iMsg]["ToAccount"].ToString())
                {
                    // 自己是接受者，用户是发送者
                    sLoginName = jaGetMsgList[iMsg]["FromAccount"].ToString();
                } 
                else
                {
                    sLoginName = jaGetMsgList[iMsg]["ToAccount"].ToString();
                }

                JObject joGetUser = WebAPI.CallGetWebAPI("GetUserByPhoneNumber",
                                                         "?PhoneNumber=" + sLoginName);

                // The null-conditional indexers turn a null lookup result into null ID, avatar and
                // nickname; a null avatar then falls back to the placeholder image.
                string OtherUserID = (string)joGetUser?["ObroTiaUserID"];
                string AvatarFileName = (string)joGetUser?["AvatarUrl"];
                string NickName = (string)joGetUser?["NickName"];

                string sAvatarUrl = String.Empty;
                // The remote avatar path joins the user ID and file name and appends ".jpg"; a
                // missing or empty file name uses the bundled blank image.
                if (!String.IsNullOrEmpty(AvatarFileName))
                {
                    sAvatarUrl = "http://pet.example/upload/user/" + OtherUserID + "/" + AvatarFileName + ".jpg";
                }
                else
                {
                    sAvatarUrl = "blank_user.png";
                }

                string AddedTimeString = (string)jaGetMsgList[iMsg]["AddedTime"];
                // DateTime.Parse uses the current culture and throws on text it cannot read, which
                // aborts the whole load.
                DateTime AddedTime = DateTime.Parse(AddedTimeString);
                // 用于显示的日期串，日期取到毫秒
                AddedTimeString = AddedTime.Date.ToShortDateString() + " " + AddedTime.TimeOfDay.ToString();

                // The three checks compare whole dates, so at most one applies. A message from two
                // days ago at 09:05:00 becomes "前天 09:05:00"; older dates keep the short date
                // prefix.
                if (AddedTime.Date == DateTime.Now.Date)
                {
                    // 去掉用TimeOfDay转换到显示日期时含有的日期部分“2020/8/12 ”，仅保留时间如“ 16:15:27.5020000”
                    // 用“今天 ”替换
                    AddedTimeString = "今天 " + AddedTime.TimeOfDay.ToString();
                }
                if (AddedTime.Date == DateTime.Now.Date.AddDays(-1))
                {
                    AddedTimeString = "昨天 " + AddedTime.TimeOfDay.ToString();
                }
                if (AddedTime.Date == DateTime.Now.Date.AddDays(-2))
                {
                    AddedTimeString = "前天 " + AddedTime.TimeOfDay.ToString();
                }
                // Worked values: 150 gives "99+", 7 gives "7", and 0 or a negative count gives "0"
                // with HaveNewMsg false.
                int iUnReadCount = int.Parse(jaGetMsgList[iMsg]["UnReadCount"].ToString());
                string sUnReadCount = String.Empty;
                bool bHaveNewMsg = true;
                if (iUnReadCount > 0)
                {
                    bHaveNewMsg = true;
                    sUnReadCount = iUnReadCount.ToString();
                    if (iUnReadCount > 99)
                    {
                        sUnReadCount = "99+";
                    }
                }
                else
                {
                    sUnReadCount = "0";
                    bHaveNewMsg = false;
                }

                // LoginName holds the other party found above, while FromAccount and ToAccount
                // keep the raw direction that the tap handler compares against the login phone
                // number.
                MsgModel oMsgModel = new MsgModel
                {
                    ID = jaGetMsgList[iMsg]["ID"].ToString(),
                    MsgID = jaGetMsgList[iMsg]["MsgID"].ToString(),
                    PhoneNumber = jaGetMsgList[iMsg]["PhoneNumber"].ToString(),
                    MsgContent = jaGetMsgList[iMsg]["MsgContent"].ToString(),
                    MsgType = jaGetMsgList[iMsg]["MsgType"].ToString(),
                    MsgMatter = jaGetMsgList[iMsg]["MsgMatter"].ToString(),
                    FromAccount = jaGetMsgList[iMsg]["FromAccount"].ToString(),
                    ToAccount = jaGetMsgList[iMsg]["ToAccount"].ToString(),
                    MomentsID = jaGetMsgList[iMsg]["MomentsID"].ToString(),
                    AvatarUrl = sAvatarUrl,
                    AddedTime = AddedTime,
                    AddedTimeString = AddedTimeString,
                    NickName = NickName,
                    LoginName = sLoginName,
                    UnReadCount = sUnReadCount,
                    HaveNewMsg = bHaveNewMsg
                };

                AppGlobalState.MsgModelList.Add(oMsgModel);
            }

            // 添加一个好友请求
            JObject joGetFriendRequestsSummary = WebAPI.CallGetWebAPI("GetFriendRequestsSummary",
                                                     "?LoginName=" + ToAccount);

            // The friend-request row is added only when the total count is non-zero; int.Parse
            // throws if the field is missing or not an integer.
            if (int.Parse(joGetFriendRequestsSummary["TotalRequestsCount"].ToString()) != 0)
            {
                DateTime dtLastRequestTime = DateTime.Parse(joGetFriendRequestsSummary["LastRequestTime"].ToString());

                int iUnReadCount = int.Parse(joGetFriendRequestsSummary["UnReadCount"].ToString());
                string strRequestNickName = joGetFriendRequestsSummary["RequestNickName"].ToString();

                bool bHaveNewMsg = false;
                string strMsgContent = string.Empty;
                string sMsgMatter = joGetFriendRequestsSummary["MsgMatter"].ToString();


                // Text is set only when there are unread requests. For example, 2 unread with
                // "FriendDisagree" gives the rejection sentence, and 0 unread gives empty text. An
                // unrecognised MsgMatter gives empty text but keeps HaveNewMsg true.
                if (iUnReadCount != 0)
                {
                    bHaveNewMsg = true;

                    if (sMsgMatter == "FriendAdd")
                    {
                        strMsgContent = strRequestNickName + "想加你为好友";
                    }

                    if (sMsgMatter == "FriendAgree")
                    {
                        strMsgContent = strRequestNickName + "通过了你的加好友请求";
                    }

                    if (sMsgMatter == "FriendDisagree")
                    {
                        strMsgContent = strRequestNickName + "拒绝了你的加好友请求";
                    }
                }
                else
                {
                    strMsgContent = "";
                }

                // MsgMatter is fixed to "FriendAdd", so a tap opens AllFriendRequest and the cell
                // loses its swipe menu; FromAccount stays unset, and the time text is plain
                // ToString without the today or yesterday labels.
                MsgModel oFriendRequestsSummaryMsgModel = new MsgModel
                {
                    PhoneNumber = "",
                    MsgContent = strMsgContent,
                    MsgMatter = "FriendAdd",
                    ToAccount = ToAccount,
                    AvatarUrl = "FriendRequest.png",
                    AddedTime = dtLastRequestTime,
                    AddedTimeString = dtLastRequestTime.ToString(), 
                    NickName = "好友请求",                 
                    UnReadCount = iUnReadCount.ToString(),
                    HaveNewMsg = bHaveNewMsg
                };

                AppGlobalState.MsgModelList.Add(oFriendRequestsSummaryMsgModel);
            }

            // 添加一个朋友评论（朋友圈的评论和页面个人主页的评论）
            JObject joGetFriendsCommentsSummary = WebAPI.CallGetWebAPI("GetFriendsCommentsSummary",
                                                          "?LoginName=" + ToAccount);

            if (int.Parse(joGetFriendsCommentsSummary["TotalCommentsCount"].ToString()) != 0)
            {
                DateTime dtLastCommentTime = DateTime.Parse(joGetFriendsCommentsSummary["LastCommentTime"].ToString());

                int iUnReadCount = int.Parse(joGetFriendsCommentsSummary["UnReadCount"].ToString());
                string strCommentNickName = joGetFriendsCommentsSummary["CommentNickName"].ToString();
                string sMsgMatter= joGetFriendsCommentsSummary["MsgMatter"].ToString();

                bool bHaveNewMsg = false;
                string strMsgContent = string.Empty;
                string sAddedTimeString = string.Empty;

                // Unlike the friend-request row, the text below is filled whatever the unread
                // count is; a MsgMatter other than "LikeIt" or "Remark" leaves it empty.
                if (iUnReadCount != 0)
                {
                    bHaveNewMsg = true;
                }
                else
                {
                    bHaveNewMsg = false;
                }

                if (sMsgMatter == "LikeIt")
                {
                    strMsgContent = strCommentNickName + "点了赞";
                }

                if (sMsgMatter == "Remark")
                {
                    strMsgContent = strCommentNickName + "作了评论";
                }

                // Same date labelling as the chat rows: a short date and time, replaced by the
                // today, yesterday or day-before label when one matches.
                sAddedTimeString = dtLastCommentTime.Date.ToShortDateString() + " "
                                 + dtLastCommentTime.TimeOfDay.ToString();

                if (dtLastCommentTime.Date == DateTime.Now.Date)
                {
                    // 去掉用TimeOfDay转换到显示日期时含有的日期部分“2020/8/12 ”，仅保留时间如“ 16:15:27.5020000”
                    // 用“今天 ”替换
                    sAddedTimeString = "今天 " + dtLastCommentTime.TimeOfDay.ToString();
                }
                if (dtLastCommentTime.Date == DateTime.Now.Date.AddDays(-1))
                {
                    sAddedTimeString = "昨天 " + dtLastCommentTime.TimeOfDay.ToString();
                }
                if (dtLastCommentTime.Date == DateTime.Now.Date.AddDays(-2))
                {
                    sAddedTimeString = "前天 " + dtLastCommentTime.TimeOfDay.ToString();
                }

                // The fixed MsgMatter "Comment" sends a tap to AllRemark and removes the swipe
                // menu for this row.
                MsgModel oFriendsCommentsSummaryMsgModel = new MsgModel
                {
                    PhoneNumber = "",
                    MsgContent = strMsgContent,
                    MsgMatter = "Comment",
                    ToAccount = ToAccount,
                    AvatarUrl = "UserComment.png",
                    AddedTime = dtLastCommentTime,
                    AddedTimeString = sAddedTimeString,
                    NickName = "评论和点赞",
                    UnReadCount = iUnReadCount.ToString(),
                    HaveNewMsg = bHaveNewMsg
                };

                AppGlobalState.MsgModelList.Add(oFriendsCommentsSummaryMsgModel);
            }

            // 按时间逆序排序
            AppGlobalState.MsgModelList = new ObservableCollection<MsgModel>(
                                              AppGlobalState.MsgModelList.OrderByDescending(
                                                  Item => Item.AddedTime));

            // Sorting builds a new collection, so ItemsSource must be rebound or the list keeps
            // showing the old unsorted one. OrderByDescending is stable, so rows with equal times
            // stay in insertion order: chats, then friend requests, then comments.
            lvMsgList.ItemsSource = AppGlobalState.MsgModelList;

            IsBusy = false;
            aiMsgLoading.IsRunning = false;
            aiMsgLoading.IsVisible = false;
            MsgLoading.IsVisible = false;
            // The list is empty only when there are no chats and neither summary was added.
            NoMsg.IsVisible = AppGlobalState.MsgModelList.Count == 0;
            lvMsgList.IsVisible = !NoMsg.IsVisible;

            G_bNeverLoaded = false;

            // Ends the pull-to-refresh spinner started by the gesture.
            lvMsgList.IsRefreshing = false;
        }


        private async void btnAddPet_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushModalAsync(
                                new AddPet());
        }

        private async void LvMsgList_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            // The as cast gives null for an item that is not a MsgModel.
            MsgModel oMsgModel = e.Item as MsgModel;

            // 调用WebAPI，改变当前msg的状态为已读，UnReadCount应该保留未读数
            JObject joParam = new JObject();
            joParam.Add("FromAccount", oMsgModel.FromAccount);
            joParam.Add("ToAccount", oMsgModel.ToAccount);

            // Sends the row's raw From and To accounts; on summary rows FromAccount was never set.
            WebAPI.CallPostWebAPI("UpdateMsgListRead", "POST", joParam);

            // 设置当前聊天用户的电话号码
            JObject joUpdateSelToID = new JObject();
            // 登录者的手机号
            G_PhoneNumber = Preferences.Get("LoginUser_PhoneNumber", "");

            // SelToID below is the other party, chosen with the same rule LoadMsgList uses for
            // LoginName.
            joUpdateSelToID.Add("PhoneNumber", G_PhoneNumber);

            // 对话框选中的用户ID可能是当前登录用户或不是
            if (G_PhoneNumber == oMsgModel.ToAccount)
            {
                joUpdateSelToID.Add("SelToID", oMsgModel.FromAccount);
            } 
            else
            {
                joUpdateSelToID.Add("SelToID", oMsgModel.ToAccount);
            }

            // The MsgMatter checks are separate ifs on distinct values, so at most one branch
            // runs; only the two chat branches post UpdateSelToID.
            if (oMsgModel.MsgMatter == "ChatC2C")
            {
                // 对话框选中的用户ID可能是当前登录用户或不是
                if (G_PhoneNumber == oMsgModel.ToAccount)
                {
                    // Set before ChatC2C is created so that page can read the peer's phone number.
                    AppGlobalState.ChatOtherPhoneNum = oMsgModel.FromAccount;
                }
                else
                {
                    AppGlobalState.ChatOtherPhoneNum = oMsgModel.ToAccount;
                }

                joUpdateSelToID.Add("SelType", "C2C");

                // 异步执行，代码写在这里保证下面的页面不会在读到旧的写点时候出现问题
                WebAPI.CallPostWebAPI("UpdateSelToID", 
                                      "POST", 
                                      joUpdateSelToID);

                // Pushed on the main thread behind the ChatPageOpenNum guard, so a second tap
                // while a chat is open does not stack another one.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    if (AppGlobalState.ChatPageOpenNum < 1)
                    {
                        AppGlobalState.ChatPageOpenNum = AppGlobalState.ChatPageOpenNum + 1;
                        await Navigation.PushModalAsync(
                                    new ChatC2C());
                    }
                });
            }
            // Group rows only record the selection on the server; no page is opened here.
            if (oMsgModel.MsgMatter == "ChatGroup")
            {
                joUpdateSelToID.Add("SelType", "Group"); 
                
                // 异步执行，代码写在这里保证下面的页面不会在读到旧的写点时候出现问题
                WebAPI.CallPostWebAPI("UpdateSelToID", 
                                      "POST", 
                                      joUpdateSelToID);
            }

            // Remark and LikeIt rows both store the moment ID in the shared state, then open
            // RemarkList, which reads it.
            if (oMsgModel.MsgMatter == "Remark")
            {
                 AppGlobalState.CurrMomentsID = oMsgModel.MomentsID;

                 await Navigation.PushModalAsync(
                                       new RemarkList());
            }

            if (oMsgModel.MsgMatter == "LikeIt")
            {
                 AppGlobalState.CurrMomentsID = oMsgModel.MomentsID;
                 await Navigation.PushModalAsync(
                                       new RemarkList());
            }

            if (oMsgModel.MsgMatter == "Comment")
            {
                await Navigation.PushModalAsync(
                                      new AllRemark());
            }

            if (oMsgModel.MsgMatter == "FriendAdd")
            {
                await Navigation.PushModalAsync(
                                      new AllFriendRequest());
            }
        }

        private void DetectingLoadMsgListDelay(Object sender, ElapsedEventArgs e)
        { 
            // System.Timers.Timer raises Elapsed on a thread-pool thread; switching it off first
            // stops AutoReset from firing again while the reload waits for the UI thread.
            AppGlobalState.pTimerForLoadMsgListDelay.Enabled = false;

            //LoadMsgList中有操作UI的代码，需要在主线程UI线程下执行
            Device.BeginInvokeOnMainThread(async () =>
            {
                LoadMsgList();
            });
        }

        //下拉刷新
        private void lvMsgList_Refreshing(object sender, EventArgs e)
        {
            // Pull-to-refresh reloads synchronously; LoadMsgList clears IsRefreshing when it
            // finishes.
            LoadMsgList();
        }

        //ContextActions删除滑出菜单项Click事件处理方法
        private void MenuItemOnDelete_Clicked(object sender, EventArgs e)
        {
            // The delete item's CommandParameter is read as the other party's identifier; a
            // non-string parameter gives null.
            var mi = ((MenuItem)sender);

            string item = mi.CommandParameter as string;

            // 登录者的手机号（构造时可能还未登录）
            G_PhoneNumber = Preferences.Get("LoginUser_PhoneNumber", "");
            JObject joParam = new JObject();
            joParam.Add("Oneself", G_PhoneNumber);
            joParam.Add("Other", item);

            // The server marks this user's session with that peer as deleted, then the reload
            // drops the row from the list.
            WebAPI.CallPostWebAPI("SetChatSessionDeleted", "POST", joParam);

            LoadMsgList();
        }
        private void ViewCell_BindingContextChanged(object sender, EventArgs e)
        {
            base.OnBindingContextChanged();

            var viewcell = (ViewCell)sender;

            // Cells whose binding context is not a MsgModel are left unchanged.
            MsgModel item = viewcell.BindingContext as MsgModel;
            if (item != null)
            {
                // 不是聊天消息不能滑出
                if (item.MsgMatter == "Comment" || item.MsgMatter == "FriendAdd")
                {
                    // Summary rows have no chat session to delete, so their swipe menu is removed;
                    // chat rows keep the actions defined for the cell.
                    viewcell.ContextActions.Clear();
                }
            }
        }
    }
}
