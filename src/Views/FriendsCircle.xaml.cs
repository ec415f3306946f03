/*
 * Fills this page's list of friends' moments from web calls and pages it in both directions. A
 * load starts when LoadFriendMomentsList finds AppGlobalState.FriendCircleLoaded false and enables
 * a shared delay timer. The timer's Elapsed handler moves to the main thread and calls
 * LoadFriendMoments, which rebuilds AppGlobalState.MomentsModelList and records the newest and
 * oldest post times in G_LastNewMsgTime and G_LastOldMsgTime. LoadOldFriendMoments appends posts
 * older than G_LastOldMsgTime, and LoadNewFriendMoments puts posts newer than a given time on top.
 * A login message clears the loaded flags so the next request reloads, and a missing network opens
 * a modal notice page.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading;
using ObroTia.Models;
using ObroTia.Utils;
using ObroTia.Global;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Timers;

namespace ObroTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FriendsCircle : ContentPage
    {
        /// <summary>
        /// Guarded by the shared counter AppGlobalState.NoNetworkPageOpenNum. The page is pushed
        /// only while the counter is below 1, and the counter is raised before the awaited push. A
        /// second call that arrives while the first push is still awaited therefore sees 1 and
        /// pushes nothing. Later calls push nothing unless the counter has been brought back below
        /// 1.
        /// </summary>
        private async Task OpenPageNoNetwork() // 无网络连接，打开提示页面
        {
            if (AppGlobalState.NoNetworkPageOpenNum < 1)
            {
                AppGlobalState.NoNetworkPageOpenNum += 1;
                await Navigation.PushModalAsync(new ObroTia.Views.NoNetwork());
            }
        }

        public FriendsCircle()
        {
            InitializeComponent();

            // Both shared collections are replaced with empty ones each time a page instance is
            // built. A list bound earlier to the old collection no longer sees changes, so
            // LoadFriendMoments and LoadNewFriendMoments set lvFriendMomentsList.ItemsSource
            // again.
            AppGlobalState.MomentsModelList = new ObservableCollection<MomentsModel>();
            AppGlobalState.DiscoveryMomentsModelList = new ObservableCollection<MomentsModel>();
            // A "LoadFriendsMoments" message sent by UserLogin marks both the friend and the
            // discovery lists as not loaded. The next LoadFriendMomentsList call, or the discovery
            // delay handler, then fetches again instead of reusing the old collection. The handler
            // loads nothing itself; it only checks the network.
            MessagingCenter.Subscribe<UserLogin>(this, "LoadFriendsMoments", async sender =>
            {
                AppGlobalState.FriendCircleLoaded = false;
                AppGlobalState.DiscoveryLoaded = false;
                if (!NetworkUtils.IsNetworkAvailable())
                {
                    await OpenPageNoNetwork();
                }
            });

            // The same message sent by MainPage leaves the loaded flags alone and only checks the
            // network, so a list that is already loaded is kept.
            MessagingCenter.Subscribe<MainPage>(this, "LoadFriendsMoments", async sender =>
            {
                if (!NetworkUtils.IsNetworkAvailable())
                {
                    await OpenPageNoNetwork();
                }
            });

            // Each of the three shared timers starts disabled with AutoReset true. They fire only
            // once something sets Enabled, and the two delay handlers below switch their timer off
            // on its first tick. No interval is set here.
            AppGlobalState.pTimerNewMomentsAdded.Enabled = false; //是否执行System.Timers.Timer.Elapsed事件；     
            AppGlobalState.pTimerNewMomentsAdded.AutoReset = true; //设置是执行一次（false）还是一直执行(true)；    
            // The timer lives in AppGlobalState, so this handler is attached to a timer that is
            // shared beyond this page instance.
            AppGlobalState.pTimerNewMomentsAdded.Elapsed += new ElapsedEventHandler(NewMomentsAdded); //到达时间的时候执行事件；

            AppGlobalState.pTimerForLoadFriendMomentsDelay.Enabled = false; //是否执行System.Timers.Timer.Elapsed事件；     
            AppGlobalState.pTimerForLoadFriendMomentsDelay.AutoReset = true; //设置是执行一次（false）还是一直执行(true)；    
            // Enabling this timer is how LoadFriendMomentsList defers the first friend load; see
            // DetectingLoadFriendMomentsDelay.
            AppGlobalState.pTimerForLoadFriendMomentsDelay.Elapsed += new ElapsedEventHandler(DetectingLoadFriendMomentsDelay); //到达时间的时候执行事件；

            AppGlobalState.pTimerForLoadDiscoveryMomentsDelay.Enabled = false; //是否执行System.Timers.Timer.Elapsed事件；     
            AppGlobalState.pTimerForLoadDiscoveryMomentsDelay.AutoReset = true; //设置是执行一次（false）还是一直执行(true)；    
            // Same pattern for the discovery list, gated on AppGlobalState.DiscoveryLoaded.
            AppGlobalState.pTimerForLoadDiscoveryMomentsDelay.Elapsed += new ElapsedEventHandler(DetectingLoadDiscoveryMomentsDelay); //到达时间的时候执行事件；
        }
        
        /// <summary>
        /// When the "UserLogin" preference is false, or unset, the method does nothing beyond the
        /// base call. For a logged-in user with no network, the notice page opens only when the
        /// runtime platform is Android; other platforms report nothing here.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();

            bool IsUserLogin = Preferences.Get("UserLogin", false);
            if(!IsUserLogin)
            {
                return;
            }

            if (!NetworkUtils.IsNetworkAvailable())
            {
                if (Device.RuntimePlatform == "Android")
                {
                    await OpenPageNoNetwork();
                }
            }
        }
        
        #region 后台数据
        /// <summary>
        /// Full reload of the first page. It reads the user's friend list and asks
        /// FindFriendMomentsList for up to 5 posts before LastMsgTime. It then clears
        /// AppGlobalState.MomentsModelList, refills it in the order received and sets
        /// FriendCircleLoaded. When reached through DetectingLoadFriendMomentsDelay it runs on the
        /// main thread, so it sets the controls and the collection directly. Every early return
        /// hides the three loading indicators again, so an early exit does not leave the spinner
        /// running.
        /// </summary>
        private async void LoadFriendMoments(DateTime LastMsgTime) // 默认向下加载
        {
            //正在加载指示符
            aiMomentsLoading.IsVisible = true;
            // The indicators are shown before any web call, so the wait for the requests below is
            // visible.
            aiMomentsLoading.IsRunning = true;
            MomentsLoading.IsVisible = true;

            //获取名称
            string CurLoginName = Preferences.Get("LoginName", "");
            // With no stored login name there is no user to look up, so the load stops here.
            if (CurLoginName == "")
            {
                aiMomentsLoading.IsVisible = false;
                aiMomentsLoading.IsRunning = false;
                MomentsLoading.IsVisible = false;
                return;
            }

            //获取好友列表
            string JsonString = WebAPI.CallGetWebAPI_String("GetUserByLoginName", "?LoginName=" + CurLoginName);
            // A literal "[]" reply is treated as no user. Any other text must be a JSON object,
            // because JObject.Parse is applied to it next.
            if (JsonString == "[]")
            {
                aiMomentsLoading.IsVisible = false;
                aiMomentsLoading.IsRunning = false;
                MomentsLoading.IsVisible = false;
                return;
            }

            JObject oUserData = JObject.Parse(JsonString);
            // IsExists must be present and boolean. A false value ends the load with the
            // indicators hidden.
            if (!(bool)oUserData["IsExists"])
            {
                aiMomentsLoading.IsVisible = false;
                aiMomentsLoading.IsRunning = false;
                MomentsLoading.IsVisible = false;
                return;
            }

            // AddedFriends holds login names, each followed by "|". For example, "a|b|" splits
            // into ["a","b",""], and removing the last entry leaves ["a","b"]. An empty value
            // splits into [""] and leaves an empty list.
            string AddedFriends = oUserData["AddedFriends"].ToString();
            //分隔符“|”是增加好友最后一步，用于标识这段字符串的终止。
            string TempString = AddedFriends;
            if (TempString == null)
            {
                TempString = string.Empty;
            }
            List<string> myFriendList = TempString.Split('|').ToList();
            myFriendList.Remove(myFriendList.Last()); //移除最后一个分隔符“|”
            string FriendsList = string.Empty;
            // Built as a quoted, comma-separated list that always ends with the user's own name.
            // For ["a","b"] and user "me" the result is 'a', 'b', 'me'; with no friends it is just
            // 'me'. The user's own posts are therefore requested too.
            if (myFriendList.Count() == 0)
            {
                FriendsList = "'" + CurLoginName + "'";
            }
            else
            {
                for (int i = 0; i < myFriendList.Count; i++)
                {
                    FriendsList = FriendsList + "'" + myFriendList[i] + "', ";
                }
                FriendsList = FriendsList + "'" + CurLoginName + "'"; //加入自己的编号
            }

            // Converts the DateTime to whole seconds. The fixed tick constant is subtracted and
            // the difference is divided by 10,000,000 ticks per second, and integer division drops
            // any fraction. For example, Ticks 35,000,000 above the constant yield "3", and
            // 39,999,999 above also yield "3".
            String AddedTimeStamp = ((LastMsgTime.Ticks - 621356256000000000) / 10000000).ToString();

            JObject oData = new JObject();
            oData.Add("FriendsList", FriendsList);
            oData.Add("AddedTime", AddedTimeStamp);
            // Count 5 is the page size used by all three loaders. LoadOldFriendMoments also sends
            // TimeDirection "before", while LoadNewFriendMoments sends "after".
            oData.Add("Count", 5);
            oData.Add("TimeDirection", "before");
            string JsonStringData = WebAPI.CallPostWebAPI_String("FindFriendMomentsList", "POST", oData);
            // A "[]" reply shows the NoMoments placeholder in place of the list and clears the
            // refresh and loading indicators. FriendCircleLoaded stays false, so the next
            // LoadFriendMomentsList call arms the delay timer again.
            if (JsonStringData == "[]")
            {
                NoMoments.IsVisible = true;
                lvFriendMomentsList.IsVisible = false;
                lvFriendMomentsList.IsRefreshing = false;
                aiMomentsLoading.IsVisible = false;
                aiMomentsLoading.IsRunning = false;
                MomentsLoading.IsVisible = false;
                return;
            }

            // Any other reply shows the list and hides the placeholder before the items are built.
            NoMoments.IsVisible = false;
            lvFriendMomentsList.IsVisible = true;
            // The reply is cast to a JSON array. Each element is read by name below: PhoneNumber,
            // AddedTime, MomentsID, MomentsPics, ID, LoginName and MomentsText.
            JArray oMomentsArray = (JArray)JsonConvert.DeserializeObject(JsonStringData);
            if (oMomentsArray.Count > 0)
            {
                // The first element's time becomes the cursor for LoadNewFriendMoments and the
                // last element's time the cursor for LoadOldFriendMoments. This treats the reply
                // as ordered newest first.
                G_LastNewMsgTime = DateTime.Parse(oMomentsArray[0]["AddedTime"].ToString());
                G_LastOldMsgTime = DateTime.Parse(oMomentsArray[oMomentsArray.Count - 1]["AddedTime"].ToString());
            }

            // Clearing here, after the reply has arrived, keeps the previous posts on screen
            // during the request. Items are then added directly, not posted through
            // BeginInvokeOnMainThread as in the other two loaders.
            AppGlobalState.MomentsModelList.Clear();
            for (int i = 0; i < oMomentsArray.Count; i++) // 往容器里加入新数据
            {
                // 根据用户手机号码获取用户名，用户头像文件名
                string PhoneNumber = oMomentsArray[i]["PhoneNumber"].ToString();
                // Three more web calls follow for each post: the author lookup, the like state,
                // and the remark and like counts. Each returns its result before the next step
                // runs, so a page of 5 posts costs 15 requests after the two above.
                JObject oObroTiaUser = WebAPI.CallGetWebAPI("GetUserByPhoneNumber", "?PhoneNumber=" + PhoneNumber, "GET");

                string UserID = (string)oObroTiaUser["ObroTiaUserID"];
                string NickName = (string)oObroTiaUser["NickName"];
                string AvatarUrl = (string)oObroTiaUser["AvatarUrl"];

                string AddedTime = oMomentsArray[i]["AddedTime"].ToString();
                
                DateTime dt = DateTime.Parse(AddedTime);
                // A post from today or yesterday gets a prefix plus its time of day from
                // TimeSpan.ToString, such as "今天 14:05:30", with fractional seconds appended if
                // there are any. Older posts keep the server's AddedTime text unchanged. The two
                // checks cannot both match.
                if (dt.Date == DateTime.Now.Date)
                {
                    AddedTime = "今天 " + dt.TimeOfDay.ToString();
                }
                if (dt.Date == DateTime.Now.Date.AddDays(-1))
                {
                    AddedTime = "昨天 " + dt.TimeOfDay.ToString();
                }

                // 判断是否已经Vote(赞)了
                JObject oRootLikeIt = new JObject();
                oRootLikeIt.Add("FromAccount", CurLoginName);
                oRootLikeIt.Add("MomentsID", oMomentsArray[i]["MomentsID"].ToString());
                bool LikeItAlready = (bool)WebAPI.CallPostWebAPI("IsMomentLikeItAlready", "POST", oRootLikeIt)["IsLikeItAlready"];
                // LikeItUnAlready is always the negation of LikeItAlready, which gives the model
                // one flag for each state.
                bool LikeItUnAlready = !LikeItAlready;

                // 添加容器数据
                ObservableCollection<PicModel> ImagesList = new ObservableCollection<PicModel>();
                string MomentsID = oMomentsArray[i]["MomentsID"].ToString();
                JObject oMomentsRemarks = WebAPI.CallGetWebAPI("GetRemarksAndLikeItCountByMomentsID", "?MomentsID=" + MomentsID);
                string RemarkCount = oMomentsRemarks["RemarkListCount"].ToString(); // 获取动态ID对应的评论数
                string LikeItCount = oMomentsRemarks["LikeItCount"].ToString(); // 获取动态ID对应的Vote(赞)数

                // 获取用户发布的朋友圈的图片
                string[] MomentsPics = oMomentsArray[i]["MomentsPics"].ToString().Split('|');
                // MomentsPics lists picture names, each followed by "|". "p1|p2|" splits into
                // ["p1","p2",""] of length 3, so the loop adds two PicModel items titled "1 / 2"
                // and "2 / 2". A value without "|" gives length 1 and an empty ImagesList, while
                // MomentsPic1 below still takes element 0.
                if (MomentsPics.Length > 1)
                {
                    for (int is_i = 0; is_i < MomentsPics.Length - 1; is_i++)
                    {
                        ImagesList.Add(new PicModel
                        {
                            Titile = is_i + 1 + " / " + (MomentsPics.Length - 1),
                            PicUrl = "http://pet.example/upload/moments/" + MomentsPics[is_i] + ".jpg"
                        });
                    }
                }

                string AvatarUrlString = string.Empty;
                // With no avatar name the bundled image "blank_user.png" is used. Otherwise the
                // URL joins the user ID folder and the name, with a ".jpg" suffix.
                if (!string.IsNullOrEmpty(AvatarUrl))
                {
                    AvatarUrlString = "http://pet.example/upload/user/" + UserID + "/" + AvatarUrl + ".jpg";
                }
                else
                {
                    AvatarUrlString = "blank_user.png";
                }
                    
                // Each post becomes one MomentsModel that combines the moment row, the author
                // lookup and the counts fetched above.
                MomentsModel oMomentsModel = new MomentsModel
                {
                    ID = oMomentsArray[i]["ID"].ToString(),
                    LoginName = oMomentsArray[i]["LoginName"].ToString(),
                    MomentsID = oMomentsArray[i]["MomentsID"].ToString(),
                    MomentsText = oMomentsArray[i]["MomentsText"].ToString(),
                    MomentsPic1 = "http://pet.example/upload/moments/" + MomentsPics[0] + ".jpg",
                    AvatarUrl = AvatarUrlString,
                    AddedTime = AddedTime,
                    UserID = UserID,
                    NickName = NickName,
                    RemarkCount = RemarkCount,
                    LikeItCount = LikeItCount,
                    LikeItAlready = LikeItAlready,
                    LikeItUnAlready = LikeItUnAlready,
                    ImagesList = ImagesList
                }; ;

                // 后台加载模型数据
                AppGlobalState.MomentsModelList.Add(oMomentsModel);
            }

            // 绑定数据
            lvFriendMomentsList.ItemsSource = AppGlobalState.MomentsModelList;
            // 加载结束关闭刷新状态
            lvFriendMomentsList.IsRefreshing = false;
            // Set only after the list is bound, so from now on LoadFriendMomentsList rebinds at
            // once instead of arming the delay timer.
            AppGlobalState.FriendCircleLoaded = true;

            //加载完毕隐藏正在加载指示符
            aiMomentsLoading.IsVisible = false;
            aiMomentsLoading.IsRunning = false;
            MomentsLoading.IsVisible = false;
        }

        /// <summary>
        /// Appends up to 5 posts older than the stored cursor G_LastOldMsgTime to the end of the
        /// shared collection. It stops without changes when the server returns nothing, or when the
        /// oldest returned post is not earlier than the cursor, so the same page is not appended
        /// twice. No loading indicator is shown here.
        /// </summary>
        private async void LoadOldFriendMoments(DateTime LastOldMsgTime) // 默认向下加载
        {
            //获取名称
            string CurLoginName = Preferences.Get("LoginName", "");
            if (CurLoginName == "")
            {
                return;
            }

            //获取好友列表
            string JsonString = WebAPI.CallGetWebAPI_String("GetUserByLoginName", "?LoginName=" + CurLoginName);
            if (JsonString == "[]")
            {
                return;
            }

            JObject oUserData = JObject.Parse(JsonString);
            if (!(bool)oUserData["IsExists"])
            {
                return;
            }

            string AddedFriends = oUserData["AddedFriends"].ToString();
            //分隔符“|”是增加好友最后一步，用于标识这段字符串的终止。
            string TempString = AddedFriends;
            if (TempString == null)
            {
                TempString = string.Empty;
            }
            List<string> myFriendList = TempString.Split('|').ToList();
            myFriendList.Remove(myFriendList.Last()); //移除最后一个分隔符“|”
            string FriendsList = string.Empty;
            if (myFriendList.Count() == 0)
            {
                FriendsList = "'" + CurLoginName + "'";
            }
            else
            {
                for (int i = 0; i < myFriendList.Count; i++)
                {
                    FriendsList = FriendsList + "'" + myFriendList[i] + "', ";
                }
                FriendsList = FriendsList + "'" + CurLoginName + "'"; //加入自己的编号
            }

            // Same seconds conversion as in LoadFriendMoments, applied to the G_LastOldMsgTime
            // cursor.
            String AddedTimeStamp = ((G_LastOldMsgTime.Ticks - 621356256000000000) / 10000000).ToString();

            JObject oData = new JObject();
            oData.Add("FriendsList", FriendsList);
            oData.Add("AddedTime", AddedTimeStamp);
            oData.Add("Count", 5);
            oData.Add("TimeDirection", "before");
            string JsonStringData = WebAPI.CallPostWebAPI_String("FindFriendMomentsList", "POST", oData);
            // An empty reply ends paging quietly; the list and the cursor stay as they are.
            if (JsonStringData == "[]")
            {
                lvFriendMomentsList.IsRefreshing = false;
                return;
            }

            NoMoments.IsVisible = false;
            lvFriendMomentsList.IsVisible = true;
            JArray oMomentsArray = (JArray)JsonConvert.DeserializeObject(JsonStringData);
            if (oMomentsArray.Count > 0)
            {
                var CurLastMsgTime = DateTime.Parse(oMomentsArray[oMomentsArray.Count - 1]["AddedTime"].ToString());
                // Example: with the cursor at 10:00 and the last returned post at 09:40, the
                // cursor moves to 09:40 and the posts are appended. A last post at 10:00 or later
                // is treated as nothing new, and nothing is added.
                if (CurLastMsgTime < G_LastOldMsgTime)
                {
                    G_LastOldMsgTime = CurLastMsgTime;
                }
                else
                {
                    lvFriendMomentsList.IsRefreshing = false;
                    return;
                }
            }
            else
            {
                lvFriendMomentsList.IsRefreshing = false;
                return;
            }

            // Unlike the full reload, the collection is not cleared, and each Add is posted to the
            // main thread in server order, at the end of the list.
            for (int i = 0; i < oMomentsArray.Count; i++) // 往容器里加入新数据
            {
                // 根据用户手机号码获取用户名，用户头像文件名
                string PhoneNumber = oMomentsArray[i]["PhoneNumber"].ToString();
                JObject oObroTiaUser = WebAPI.CallGetWebAPI("GetUserByPhoneNumber", "?PhoneNumber=" + PhoneNumber, "GET");

                string UserID = (string)oObroTiaUser["ObroTiaUserID"];
                string NickName = (string)oObroTiaUser["NickName"];
                string AvatarUrl = (string)oObroTiaUser["AvatarUrl"];

                string AddedTime = oMomentsArray[i]["AddedTime"].ToString();
                
                DateTime dt = DateTime.Parse(AddedTime);
                if (dt.Date == DateTime.Now.Date)
                {
                    AddedTime = "今天 " + dt.TimeOfDay.ToString();
                }
                if (dt.Date == DateTime.Now.Date.AddDays(-1))
                {
                    AddedTime = "昨天 " + dt.TimeOfDay.ToString();
                }

                // 判断是否已经Vote(赞)了
                JObject oRootLikeIt = new JObject();
                oRootLikeIt.Add("FromAccount", CurLoginName);
                oRootLikeIt.Add("MomentsID", oMomentsArray[i]["MomentsID"].ToString());
                bool LikeItAlready = (bool)WebAPI.CallPostWebAPI("IsMomentLikeItAlready", "POST", oRootLikeIt)["IsLikeItAlready"];
                bool LikeItUnAlready = !LikeItAlready;

                // 添加容器数据
                ObservableCollection<PicModel> ImagesList = new ObservableCollection<PicModel>();
                string MomentsID = oMomentsArray[i]["MomentsID"].ToString();
                JObject oMomentsRemarks = WebAPI.CallGetWebAPI("GetRemarksAndLikeItCountByMomentsID", "?MomentsID=" + MomentsID);
                string RemarkCount = oMomentsRemarks["RemarkListCount"].ToString(); // 获取动态ID对应的评论数
                string LikeItCount = oMomentsRemarks["LikeItCount"].ToString(); // 获取动态ID对应的Vote(赞)数

                // 获取用户发布的朋友圈的图片
                string[] MomentsPics = oMomentsArray[i]["MomentsPics"].ToString().Split('|');
                if (MomentsPics.Length > 1)
                {
                    for (int is_i = 0; is_i < MomentsPics.Length - 1; is_i++)
                    {
                        ImagesList.Add(new PicModel
                        {
                            Titile = is_i + 1 + " / " + (MomentsPics.Length - 1),
                            PicUrl = "http://pet.example/upload/moments/" + MomentsPics[is_i] + ".jpg"
                        });
                    }
                }

                string AvatarUrlString = string.Empty;
                if (!string.IsNullOrEmpty(AvatarUrl))
                {
                    AvatarUrlString = "http://pet.example/upload/user/" + UserID + "/" + AvatarUrl + ".jpg";
                }
                else
                {
                    AvatarUrlString = "blank_user.png";
                }

                MomentsModel oMomentsModel = new MomentsModel
                {
                    ID = oMomentsArray[i]["ID"].ToString(),
                    LoginName = oMomentsArray[i]["LoginName"].ToString(),
                    MomentsID = oMomentsArray[i]["MomentsID"].ToString(),
                    MomentsText = oMomentsArray[i]["MomentsText"].ToString(),
                    MomentsPic1 = "http://pet.example/upload/moments/" + MomentsPics[0] + ".jpg",
                    AvatarUrl = AvatarUrlString,
                    AddedTime = AddedTime,
                    UserID = UserID,
                    NickName = NickName,
                    RemarkCount = RemarkCount,
                    LikeItCount = LikeItCount,
                    LikeItAlready = LikeItAlready,
                    LikeItUnAlready = LikeItUnAlready,
                    ImagesList = ImagesList
                };

                // 后台加载模型数据
                Device.BeginInvokeOnMainThread(async () =>
                {
                    // The Add is posted, so it may run after FriendCircleLoaded is set below and
                    // after this method has returned.
                    AppGlobalState.MomentsModelList.Add(oMomentsModel);
                });

            }

            // 加载结束关闭刷新状态
            lvFriendMomentsList.IsRefreshing = false;
            AppGlobalState.FriendCircleLoaded = true;
        }

        /// <summary>
        /// Puts up to 5 posts newer than LastNewMsgTime at the top of the shared collection, using
        /// TimeDirection "after". Once the inserts are queued, G_LastNewMsgTime moves to the first
        /// returned element's time. A non-empty result also sets FriendCircleLoaded and turns off
        /// pTimerNewMomentsAdded. An empty reply, whether "[]" or an empty array, only clears
        /// IsRefreshing.
        /// </summary>
        private async void LoadNewFriendMoments(DateTime LastNewMsgTime) // 默认向下加载
        {
            //获取名称
            string CurLoginName = Preferences.Get("LoginName", "");
            if (CurLoginName == "")
            {
                return;
            }

            //获取好友列表
            string JsonString = WebAPI.CallGetWebAPI_String("GetUserByLoginName", "?LoginName=" + CurLoginName);
            if (JsonString == "[]")
            {
                return;
            }

            JObject oUserData = JObject.Parse(JsonString);
            if (!(bool)oUserData["IsExists"])
            {
                return;
            }

            string AddedFriends = oUserData["AddedFriends"].ToString();
            //分隔符“|”是增加好友最后一步，用于标识这段字符串的终止。
            string TempString = AddedFriends;
            if (TempString == null)
            {
                TempString = string.Empty;
            }
            List<string> myFriendList = TempString.Split('|').ToList();
            myFriendList.Remove(myFriendList.Last()); //移除最后一个分隔符“|”
            string FriendsList = string.Empty;
            if (myFriendList.Count() == 0)
            {
                FriendsList = "'" + CurLoginName + "'";
            }
            else
            {
                for (int i = 0; i < myFriendList.Count; i++)
                {
                    FriendsList = FriendsList + "'" + myFriendList[i] + "', ";
                }
                FriendsList = FriendsList + "'" + CurLoginName + "'"; //加入自己的编号
            }

            String AddedTimeStamp = ((LastNewMsgTime.Ticks - 621356256000000000) / 10000000).ToString();

            JObject oData = new JObject();
            oData.Add("FriendsList", FriendsList);
            oData.Add("AddedTime", AddedTimeStamp);
            oData.Add("Count", 5);
            oData.Add("TimeDirection", "after");
            string JsonStringData = WebAPI.CallPostWebAPI_String("FindFriendMomentsList", "POST", oData);
            if (JsonStringData == "[]")
            {
                lvFriendMomentsList.IsRefreshing = false;
                return;
            }

            NoMoments.IsVisible = false;
            lvFriendMomentsList.IsVisible = true;
            // Rebinding before the loop makes the list show the shared collection that the inserts
            // go into.
            lvFriendMomentsList.ItemsSource = AppGlobalState.MomentsModelList;
            JArray oMomentsArray = (JArray)JsonConvert.DeserializeObject(JsonStringData);
            // The loop walks from the last element to the first and inserts each at index 0, which
            // leaves element 0 on top. For a reply [A, B, C] the inserts run C, then B, then A, so
            // the collection starts A, B, C, followed by the older posts.
            for (int i = oMomentsArray.Count - 1; i >= 0; i--) // 往容器里加入新数据（最新的最后插到最上面）
            {
                // 根据用户手机号码获取用户名，用户头像文件名
                string PhoneNumber = oMomentsArray[i]["PhoneNumber"].ToString();
                JObject oObroTiaUser = WebAPI.CallGetWebAPI("GetUserByPhoneNumber", "?PhoneNumber=" + PhoneNumber, "GET");

                string UserID = (string)oObroTiaUser["ObroTiaUserID"];
                string NickName = (string)oObroTiaUser["NickName"];
                string AvatarUrl = (string)oObroTiaUser["AvatarUrl"];

                string AddedTime = oMomentsArray[i]["AddedTime"].ToString();
                
                DateTime dt = DateTime.Parse(AddedTime);
                if (dt.Date == DateTime.Now.Date)
                {
                    AddedTime = "今天 " + dt.TimeOfDay.ToString();
                }
                if (dt.Date == DateTime.Now.Date.AddDays(-1))
                {
                    AddedTime = "昨天 " + dt.TimeOfDay.ToString();
                }

                // 判断是否已经Vote(赞)了
                JObject oRootLikeIt = new JObject();
                oRootLikeIt.Add("FromAccount", CurLoginName);
                oRootLikeIt.Add("MomentsID", oMomentsArray[i]["MomentsID"].ToString());
                bool LikeItAlready = (bool)WebAPI.CallPostWebAPI("IsMomentLikeItAlready", "POST", oRootLikeIt)["IsLikeItAlready"];
                bool LikeItUnAlready = !LikeItAlready;

                // 添加容器数据
                ObservableCollection<PicModel> ImagesList = new ObservableCollection<PicModel>();
                string MomentsID = oMomentsArray[i]["MomentsID"].ToString();
                JObject oMomentsRemarks = WebAPI.CallGetWebAPI("GetRemarksAndLikeItCountByMomentsID", "?MomentsID=" + MomentsID);
                string RemarkCount = oMomentsRemarks["RemarkListCount"].ToString(); // 获取动态ID对应的评论数
                string LikeItCount = oMomentsRemarks["LikeItCount"].ToString(); // 获取动态ID对应的Vote(赞)数

                // 获取用户发布的朋友圈的图片
                string[] MomentsPics = oMomentsArray[i]["MomentsPics"].ToString().Split('|');
                if (MomentsPics.Length > 1)
                {
                    for (int is_i = 0; is_i < MomentsPics.Length - 1; is_i++)
                    {
                        ImagesList.Add(new PicModel
                        {
                            Titile = is_i + 1 + " / " + (MomentsPics.Length - 1),
                            PicUrl = "http://pet.example/upload/moments/" + MomentsPics[is_i] + ".jpg"
                        });
                    }
                }

                string AvatarUrlString = string.Empty;
                if (!string.IsNullOrEmpty(AvatarUrl))
                {
                    AvatarUrlString = "http://pet.example/upload/user/" + UserID + "/" + AvatarUrl + ".jpg";
                }
                else
                {
                    AvatarUrlString = "blank_user.png";
                }

                MomentsModel oMomentsModel = new MomentsModel
                {
                    ID = oMomentsArray[i]["ID"].ToString(),
                    LoginName = oMomentsArray[i]["LoginName"].ToString(),
                    MomentsID = oMomentsArray[i]["MomentsID"].ToString(),
                    MomentsText = oMomentsArray[i]["MomentsText"].ToString(),
                    MomentsPic1 = "http://pet.example/upload/moments/" + MomentsPics[0] + ".jpg",
                    AvatarUrl = AvatarUrlString,
                    AddedTime = AddedTime,
                    UserID = UserID,
                    NickName = NickName,
                    RemarkCount = RemarkCount,
                    LikeItCount = LikeItCount,
                    LikeItAlready = LikeItAlready,
                    LikeItUnAlready = LikeItUnAlready,
                    ImagesList = ImagesList
                };

                // 后台加载模型数据
                Device.BeginInvokeOnMainThread(async () =>
                {
                    AppGlobalState.MomentsModelList.Insert(0, oMomentsModel);
                });
            }

            if (oMomentsArray.Count > 0)
            {
                // Element 0 becomes the new cursor; it is the same element that ends up first in
                // the list.
                G_LastNewMsgTime = DateTime.Parse(oMomentsArray[0]["AddedTime"].ToString());
                // 加载结束关闭刷新状态
                AppGlobalState.FriendCircleLoaded = true;
            }
            else
            {
                lvFriendMomentsList.IsRefreshing = false;
                return;
            }

            lvFriendMomentsList.IsRefreshing = false;
            // The new-posts timer is switched off only when posts were found; the earlier returns
            // leave its Enabled state as it was.
            AppGlobalState.pTimerNewMomentsAdded.Enabled = false;
        }

        // 延迟检测朋友圈列表数据加载完毕
        private void DetectingLoadFriendMomentsDelay(object sender, ElapsedEventArgs e)
        {
            // Disabled first because the timer has AutoReset true; otherwise it would keep calling
            // this handler at every interval.
            AppGlobalState.pTimerForLoadFriendMomentsDelay.Enabled = false;

            // Elapsed runs on a thread-pool thread, so the check and the load move to the main
            // thread, where LoadFriendMoments sets the controls.
            Device.BeginInvokeOnMainThread(async () =>
            {
                // The flag is read again here, so a load that finished in the meantime is not
                // repeated. DateTime.Now asks for the newest page.
                if (!AppGlobalState.FriendCircleLoaded)
                {
                    LoadFriendMoments(DateTime.Now);
                }
            });
        }

        // 延迟检测发现列表数据加载完毕
        private void DetectingLoadDiscoveryMomentsDelay(object sender, ElapsedEventArgs e)
        {
            // Same disable-then-dispatch pattern for the discovery list, gated on
            // AppGlobalState.DiscoveryLoaded.
            AppGlobalState.pTimerForLoadDiscoveryMomentsDelay.Enabled = false;

            Device.BeginInvokeOnMainThread(async () =>
            {
                if (!AppGlobalState.DiscoveryLoaded)
                {
                    LoadDiscoveryMoments(DateTime.Now);
                }
            });
        }
        
        /// <summary>
        /// Entry point for showing the list. Before the first successful load it only arms the
        /// delay timer and returns, leaving the fetch to DetectingLoadFriendMomentsDelay after the
        /// timer's interval. Once FriendCircleLoaded is true it rebinds the shared collection and
        /// ends any refresh indicator.
        /// </summary>
        public void LoadFriendMomentsList()
        {
            //FriendMomentsList列表开关
            if(!AppGlobalState.FriendCircleLoaded)
            {
                AppGlobalState.pTimerForLoadFriendMomentsDelay.Enabled = true;
                return;
            }

            lvFriendMomentsList.ItemsSource = AppGlobalState.MomentsModelList;
            lvFriendMomentsList.IsRefreshing = false;
        }

        #endregion

    }
}
