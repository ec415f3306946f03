/*
 * Loads the Discovery moments feed for the signed-in user and wires up the page's list, button and
 * timer handlers. Three loaders share one pipeline. Each reads the login name from Preferences and
 * fetches the user record to build a quoted list of friend names plus the user. It posts that list
 * with a seconds cutoff and a direction to FindDiscoveryMomentsList, then enriches each returned
 * moment with the poster's profile, the like state and the remark and like counts before turning
 * it into a MomentsModel. The full load clears and refills
 * AppGlobalState.DiscoveryMomentsModelList and sets both cursor fields, G_LastNewDiscoveryTime and
 * G_LastOldDiscoveryTime. LoadNewDiscoveryMoments inserts moments from the newer cursor at the
 * top, and LoadOldDiscoveryMoments, triggered when the last list item appears, appends older ones
 * at the bottom.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Xamarin.Essentials;
using Xamarin.Forms;

using ObroTia.Models;
using ObroTia.Utils;
using ObroTia.Global;

using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Web;
using System.Timers;


namespace ObroTia.Views
{
    public partial class FriendsCircle : ContentPage
    {
        /////////////////////////////////////////////////
        //                                             //
        //                  发现                       //
        //                                             //
        /////////////////////////////////////////////////
        //加载发现列表
        private async void LoadDiscoveryMoments(DateTime LastMsgTime)
        {
            // Full reload of the Discovery feed: it shows the spinner, builds the friend filter,
            // requests up to 5 moments on the "before" side of LastMsgTime, then replaces the
            // shared list and binds the ListView to it. Every early exit hides the same three
            // loading controls, so a new return path must do the same or the spinner stays up.
            // Though marked async, it has no await, so every web call runs synchronously on the
            // calling thread.
            aiMomentsLoading.IsVisible = true;
            aiMomentsLoading.IsRunning = true;
            MomentsLoading.IsVisible = true;            

            // An empty login name, which is the default when the key is missing, means no
            // signed-in user, so nothing is fetched.
            string strLoginName = Preferences.Get("LoginName", "");
            if (strLoginName == "")
            {
                aiMomentsLoading.IsVisible = false;
                aiMomentsLoading.IsRunning = false;
                MomentsLoading.IsVisible = false;
                return;
            }

            // The user record, looked up by login name, carries the AddedFriends field that the
            // filter below is built from.
            string Resp = WebAPI.CallGetWebAPI_String("GetUserByLoginName", "?LoginName=" + strLoginName, "GET");

            // The lookup answers the literal text "[]" when it finds nothing; this exact string
            // check must come before parsing, because JObject.Parse would throw on an array.
            if (Resp == "[]")
            {
                aiMomentsLoading.IsVisible = false;
                aiMomentsLoading.IsRunning = false;
                MomentsLoading.IsVisible = false;
                return;
            }
             JObject jo = JObject.Parse(Resp);

            // IsExists false means the login name has no account, so the feed stays unloaded and
            // DiscoveryLoaded is not set.
            if (!((bool)jo["IsExists"]))
            {
                aiMomentsLoading.IsVisible = false;
                aiMomentsLoading.IsRunning = false;
                MomentsLoading.IsVisible = false;
                return;
            }


            #region 获取已添加的好友列表

            // AddedFriends is a '|'-separated list that ends in a separator. For example,
            // "amy|bob|" splits to ["amy","bob",""], and removing the last element drops the empty
            // tail, leaving ["amy","bob"]. An empty value splits to [""] and leaves an empty list.
            string AddedFriends = jo["AddedFriends"].ToString();
            if (AddedFriends == null)
            {
                AddedFriends = string.Empty;
            }
            List<string> aFriendsList = AddedFriends.Split('|').ToList();
            aFriendsList.Remove(aFriendsList.Last());
            string FriendsList = string.Empty;

            // The filter is a comma-joined list of single-quoted names with the user always last:
            // friends ["amy","bob"] and user "me" give "'amy', 'bob', 'me'", and no friends gives
            // just "'me'", so the user's own moments are always in the filter.
            if (aFriendsList.Count == 0)
            {
                FriendsList = "'" + strLoginName + "'";
            }
            else {
                for (int i = 0; i < aFriendsList.Count; i++)
                {
                    FriendsList += "'" + aFriendsList[i] + "', ";
                }
                FriendsList += "'" + strLoginName + "'";
            }

            #endregion


            //秒数
            string strMsgTime = Convert.ToString((LastMsgTime.Ticks - 621356256000000000) / 10000000);



            // AddedTime is sent as whole seconds: the ticks of LastMsgTime minus a fixed tick
            // offset, divided by 10,000,000 ticks per second. A time 90 seconds after that offset
            // instant is therefore sent as "90", and sub-second parts are truncated by the integer
            // division.
            JObject DiscoveryMomentsList = new JObject();
            DiscoveryMomentsList.Add("FriendsList", FriendsList);
            DiscoveryMomentsList.Add("AddedTime", strMsgTime);
            DiscoveryMomentsList.Add("Count", 5);
            DiscoveryMomentsList.Add("TimeDirection", "before");

            // FindDiscoveryMomentsList replies with a JSON array as a string; the exact text "[]"
            // means nothing matched.
            string strMomentsJson = WebAPI.CallPostWebAPI_String("FindDiscoveryMomentsList", "POST", DiscoveryMomentsList);

            // An empty result shows the NoMoments view and hides the list; the shared list, the
            // cursors and the loaded flags are left as they were.
            if (strMomentsJson == "[]")
            {
                NoMoments.IsVisible = true;
                lvDiscoveryMomentsList.IsVisible = false;
                lvDiscoveryMomentsList.IsRefreshing = false;
                aiMomentsLoading.IsVisible = false;
                aiMomentsLoading.IsRunning = false;
                MomentsLoading.IsVisible = false;
                return;
            }

            NoMoments.IsVisible = false;
            lvDiscoveryMomentsList.IsVisible = true;

            JArray Moments = (JArray)JsonConvert.DeserializeObject(strMomentsJson);

            // The code treats element 0 as the newest moment and the last element as the oldest.
            // The first sets the cursor LoadNewDiscoveryMoments starts from, and the last sets the
            // cursor LoadOldDiscoveryMoments pages back from.
            if (Moments.Count > 0)
            {
                G_LastNewDiscoveryTime = DateTime.Parse(Moments[0]["AddedTime"].ToString());
                G_LastOldDiscoveryTime = DateTime.Parse(Moments[Moments.Count - 1]["AddedTime"].ToString());
            }

            // Clearing makes this a replace rather than an append. The same collection instance is
            // refilled, so LoadDiscoveryMomentsList can later rebind it without fetching again.
            AppGlobalState.DiscoveryMomentsModelList.Clear();
            for (int i = 0; i < Moments.Count; i++)
            {
                // Each moment costs three more web calls (poster profile, like state and counts),
                // so a page of 5 moments makes 15 calls on top of the two made above.
                string PhoneNumber = Moments[i]["PhoneNumber"].ToString();

                JObject joUser = WebAPI.CallGetWebAPI("GetUserByPhoneNumber", "?PhoneNumber=" + PhoneNumber, "GET");

                string userid = (string)joUser["ObroTiaUserID"];
                string NickName = (string)joUser["NickName"];
                string LoginName = (string)joUser["LoginName"];
                string AvatarUrl = (string)joUser["AvatarUrl"];


                // AddedTime shows the server string unless the moment falls today or yesterday by
                // local date. In those cases it becomes a prefix plus TimeOfDay, so 14:05:30 today
                // becomes "今天 14:05:30". Both checks cannot match at once, since the two dates
                // differ.
                string strAddedTime = Moments[i]["AddedTime"].ToString();
                var dt1 = DateTime.Parse(strAddedTime);

                if (dt1.Date == DateTime.Now.Date)
                {
                    strAddedTime = "今天 " + dt1.TimeOfDay.ToString();
                }

                if (dt1.Date == DateTime.Now.Date.AddDays(-1))
                {
                    strAddedTime = "昨天 " + dt1.TimeOfDay.ToString();
                }

                #region 当前发布的说说动态是否已经点赞过

                // Asks whether the signed-in user has already liked this moment; the model carries
                // both the flag and its negation, in LikeItAlready and LikeItUnAlready.
                JObject joIsMomentLikeItAlready = new JObject();
                joIsMomentLikeItAlready.Add("FromAccount", strLoginName);
                joIsMomentLikeItAlready.Add("MomentsID", Moments[i]["MomentsID"].ToString());
                bool bIsLikeItAlready = (bool)WebAPI.CallPostWebAPI("IsMomentLikeItAlready", "POST", joIsMomentLikeItAlready)["IsLikeItAlready"];

                bool bIsLikeItUnAlready = !bIsLikeItAlready;

                #endregion


                ObservableCollection<PicModel> PicList = new ObservableCollection<PicModel>();
                string CurrMomentsID = Moments[i]["MomentsID"].ToString();

                #region 获取评论数和点赞数/获取大图列表  

                JObject joItemCount = WebAPI.CallGetWebAPI("GetRemarksAndLikeItCountByMomentsID", "?MomentsID=" + CurrMomentsID, "GET");

                string strRemarkCount = joItemCount["RemarkListCount"].ToString();
                string LikeCount = joItemCount["LikeItCount"].ToString();

                // MomentsPics also ends with a separator: "p1|p2|" splits to ["p1","p2",""], so
                // Length - 1 gives 2 real pictures, titled "1 / 2" and "2 / 2". A single entry
                // (Length 1) adds nothing to ImagesList.
                string[] strPicList = Moments[i]["MomentsPics"].ToString().Split('|');
                if (strPicList.Length > 1)
                {

                    for (int j = 0; j < strPicList.Length - 1; j++)
                    {
                        PicList.Add(new PicModel()
                        {
                            Titile = (j + 1).ToString() + " / " + (strPicList.Length - 1).ToString(),
                            PicUrl = "http://pet.example/upload/moments/" + strPicList[j] + ".jpg"
                        });
                    }
                }
                #endregion

                // A stored avatar name becomes a URL under the poster's user ID; an empty or
                // missing one falls back to the local file name blank_user.png.
                string curravatar = string.Empty;
                if (!string.IsNullOrEmpty(AvatarUrl))
                {
                    curravatar = "http://pet.example/upload/user/" + userid + "/" + AvatarUrl + ".jpg";
                }
                else {
                    curravatar = "blank_user.png";
                }
                // MomentsPic1 takes the first split entry, which is the same picture as the first
                // ImagesList item when there is one.
                MomentsModel objMomentsModel = new MomentsModel()
                {
                    ID = Moments[i]["ID"].ToString(),
                    LoginName = Moments[i]["LoginName"].ToString(),
                    MomentsID = Moments[i]["MomentsID"].ToString(),
                    MomentsText = Moments[i]["MomentsText"].ToString(),
                    MomentsPic1 = "http://pet.example/upload/moments/" + strPicList[0] + ".jpg",
                    AvatarUrl = curravatar,
                    AddedTime = strAddedTime,
                    UserID = userid,
                    NickName = NickName,
                    RemarkCount = strRemarkCount,
                    LikeItCount = LikeCount,
                    LikeItAlready = bIsLikeItAlready,
                    LikeItUnAlready = bIsLikeItUnAlready,
                    ImagesList = PicList,
                };

                AppGlobalState.DiscoveryMomentsModelList.Add(objMomentsModel);
            }

            // ItemsSource is rebound and both loaded flags are set only after the loop. If a call
            // throws midway, DiscoveryLoaded stays false and LoadDiscoveryMomentsList takes its
            // not-loaded branch again.
            lvDiscoveryMomentsList.ItemsSource = AppGlobalState.DiscoveryMomentsModelList;
            lvDiscoveryMomentsList.IsRefreshing = false;

            AppGlobalState.DiscoveryLoaded = true;

            bDiscoveryLoaded = true;


            aiMomentsLoading.IsVisible = false;
            aiMomentsLoading.IsRunning = false;
            MomentsLoading.IsVisible = false;
        }


        /// <summary>
        /// Appends the next older page to the shared list and is called when the last Discovery
        /// item appears. It repeats the user lookup and friend-filter steps of the full load but
        /// never touches the spinner, and its cutoff is read from the G_LastOldDiscoveryTime field.
        /// </summary>
        private async void LoadOldDiscoveryMoments(DateTime LastOldDiscoveryTime)
        {
            string strLoginName = Preferences.Get("LoginName", "");
            if (strLoginName == "")
            {
                return;
            }

            string Resp = WebAPI.CallGetWebAPI_String("GetUserByLoginName", "?LoginName=" + strLoginName, "GET");

            if (Resp == "[]")
            {
                return;
            }
            JObject jo = JObject.Parse(Resp);

            if (!((bool)jo["IsExists"]))
            {
                return;
            }


            #region 获取已添加的好友列表

            string AddedFriends = jo["AddedFriends"].ToString();
            if (AddedFriends == null)
            {
                AddedFriends = string.Empty;
            }
            List<string> aFriendsList = AddedFriends.Split('|').ToList();
            aFriendsList.Remove(aFriendsList.Last());
            string FriendsList = string.Empty;

            if (aFriendsList.Count == 0)
            {
                FriendsList = "'" + strLoginName + "'";
            }
            else {
                for (int i = 0; i < aFriendsList.Count; i++)
                {
                    FriendsList += "'" + aFriendsList[i] + "', ";
                }
                FriendsList += "'" + strLoginName + "'";
            }

            #endregion


            //秒数
            string strMsgTime = Convert.ToString((G_LastOldDiscoveryTime.Ticks - 621356256000000000) / 10000000);

            JObject DiscoveryMomentsList = new JObject();
            DiscoveryMomentsList.Add("FriendsList", FriendsList);
            DiscoveryMomentsList.Add("AddedTime", strMsgTime);
            DiscoveryMomentsList.Add("Count", 5);
            DiscoveryMomentsList.Add("TimeDirection", "before");

            string strMomentsJson = WebAPI.CallPostWebAPI_String("FindDiscoveryMomentsList", "POST", DiscoveryMomentsList);

            // An empty reply only stops the refresh indicator, and the existing list stays as it
            // is.
            if (strMomentsJson == "[]")
            {
                lvDiscoveryMomentsList.IsRefreshing = false;
                return;
            }

            NoMoments.IsVisible = false;
            lvDiscoveryMomentsList.IsVisible = true;

            JArray Moments = (JArray)JsonConvert.DeserializeObject(strMomentsJson);

            // The older cursor moves only if this page's oldest moment is strictly older than the
            // current cursor; otherwise nothing is appended. This stops the same page being added
            // again each time the last item reappears: a reply whose last AddedTime equals the
            // cursor returns here.
            if (Moments.Count > 0)
            {
                DateTime dt = DateTime.Parse(Moments[Moments.Count - 1]["AddedTime"].ToString());

                if (dt < G_LastOldDiscoveryTime)
                {
                    G_LastOldDiscoveryTime = dt;
                }
                else
                {
                    lvDiscoveryMomentsList.IsRefreshing = false;
                    return;

                }
            }
            else
            {
                lvDiscoveryMomentsList.IsRefreshing = false;
                return;
            }

            // Moments are appended in reply order after the ones already shown, and each is built
            // exactly as in the full load.
            for (int i = 0; i < Moments.Count; i++)
            {

                string PhoneNumber = Moments[i]["PhoneNumber"].ToString();

                JObject joUser = WebAPI.CallGetWebAPI("GetUserByPhoneNumber", "?PhoneNumber=" + PhoneNumber, "GET");

                string userid = (string)joUser["ObroTiaUserID"];
                string NickName = (string)joUser["NickName"];
                string LoginName = (string)joUser["LoginName"];
                string AvatarUrl = (string)joUser["AvatarUrl"];


                string strAddedTime = Moments[i]["AddedTime"].ToString();
                var dt1 = DateTime.Parse(strAddedTime);

                if (dt1.Date == DateTime.Now.Date)
                {
                    strAddedTime = "今天 " + dt1.TimeOfDay.ToString();
                }

                if (dt1.Date == DateTime.Now.Date.AddDays(-1))
                {
                    strAddedTime = "昨天 " + dt1.TimeOfDay.ToString();
                }

                #region 当前发布的说说动态是否已经点赞过

                JObject joIsMomentLikeItAlready = new JObject();
                joIsMomentLikeItAlready.Add("FromAccount", strLoginName);
                joIsMomentLikeItAlready.Add("MomentsID", Moments[i]["MomentsID"].ToString());
                bool bIsLikeItAlready = (bool)WebAPI.CallPostWebAPI("IsMomentLikeItAlready", "POST", joIsMomentLikeItAlready)["IsLikeItAlready"];

                bool bIsLikeItUnAlready = !bIsLikeItAlready;

                #endregion


                ObservableCollection<PicModel> PicList = new ObservableCollection<PicModel>();
                string CurrMomentsID = Moments[i]["MomentsID"].ToString();

                #region 获取评论数和点赞数/获取大图列表  

                JObject joItemCount = WebAPI.CallGetWebAPI("GetRemarksAndLikeItCountByMomentsID", "?MomentsID=" + CurrMomentsID, "GET");

                string strRemarkCount = joItemCount["RemarkListCount"].ToString();
                string LikeCount = joItemCount["LikeItCount"].ToString();

                string[] strPicList = Moments[i]["MomentsPics"].ToString().Split('|');
                if (strPicList.Length > 1)
                {

                    for (int j = 0; j < strPicList.Length - 1; j++)
                    {
                        PicList.Add(new PicModel()
                        {
                            Titile = (j + 1).ToString() + " / " + (strPicList.Length - 1).ToString(),
                            PicUrl = "http://pet.example/upload/moments/" + strPicList[j] + ".jpg"
                        });
                    }
                }
                #endregion

                string curravatar = string.Empty;
                if (!string.IsNullOrEmpty(AvatarUrl))
                {
                    curravatar = "http://pet.example/upload/user/" + userid + "/" + AvatarUrl + ".jpg";
                }
                else {
                    curravatar = "blank_user.png";
                }
                MomentsModel objMomentsModel = new MomentsModel()
                {
                    ID = Moments[i]["ID"].ToString(),
                    LoginName = Moments[i]["LoginName"].ToString(),
                    MomentsID = Moments[i]["MomentsID"].ToString(),
                    MomentsText = Moments[i]["MomentsText"].ToString(),
                    MomentsPic1 = "http://pet.example/upload/moments/" + strPicList[0] + ".jpg",
                    AvatarUrl = curravatar,
                    AddedTime = strAddedTime,
                    UserID = userid,
                    NickName = NickName,
                    RemarkCount = strRemarkCount,
                    LikeItCount = LikeCount,
                    LikeItAlready = bIsLikeItAlready,
                    LikeItUnAlready = bIsLikeItUnAlready,
                    ImagesList = PicList,
                };

                AppGlobalState.DiscoveryMomentsModelList.Add(objMomentsModel);
            }           

            // This path sets DiscoveryLoaded but leaves bDiscoveryLoaded and ItemsSource alone,
            // relying on the list already being bound to the shared collection.
            lvDiscoveryMomentsList.IsRefreshing = false;
            AppGlobalState.DiscoveryLoaded = true;
        }


        /// <summary>
        /// Fetches moments on the "after" side of the LastNewDiscoveryTime argument and puts them
        /// at the top of the shared list. The request is built from the same user lookup and friend
        /// filter as the full load.
        /// </summary>
        private async void LoadNewDiscoveryMoments(DateTime LastNewDiscoveryTime)
        {
            string strLoginName = Preferences.Get("LoginName", "");
            if (strLoginName == "")
            {
                return;
            }

            string Resp = WebAPI.CallGetWebAPI_String("GetUserByLoginName", "?LoginName=" + strLoginName, "GET");

            if (Resp == "[]")
            {
                return;
            }
            JObject jo = JObject.Parse(Resp);

            if (!((bool)jo["IsExists"]))
            {
                return;
            }


            #region 获取已添加的好友列表

            string AddedFriends = jo["AddedFriends"].ToString();
            if (AddedFriends == null)
            {
                AddedFriends = string.Empty;
            }
            List<string> aFriendsList = AddedFriends.Split('|').ToList();
            aFriendsList.Remove(aFriendsList.Last());
            string FriendsList = string.Empty;

            if (aFriendsList.Count == 0)
            {
                FriendsList = "'" + strLoginName + "'";
            }
            else {
                for (int i = 0; i < aFriendsList.Count; i++)
                {
                    FriendsList += "'" + aFriendsList[i] + "', ";
                }
                FriendsList += "'" + strLoginName + "'";
            }

            #endregion


            //秒数
            string strMsgTime = Convert.ToString((LastNewDiscoveryTime.Ticks - 621356256000000000) / 10000000);


            JObject DiscoveryMomentsList = new JObject();
            DiscoveryMomentsList.Add("FriendsList", FriendsList);
            DiscoveryMomentsList.Add("AddedTime", strMsgTime);
            DiscoveryMomentsList.Add("Count", 5);
            DiscoveryMomentsList.Add("TimeDirection", "after");

            string strMomentsJson = WebAPI.CallPostWebAPI_String("FindDiscoveryMomentsList", "POST", DiscoveryMomentsList);

            if (strMomentsJson == "[]")
            {
                lvDiscoveryMomentsList.IsRefreshing = false;
                return;
            }

            NoMoments.IsVisible = false;
            lvDiscoveryMomentsList.IsVisible = true;

            JArray Moments = (JArray)JsonConvert.DeserializeObject(strMomentsJson);

            // Inserting moment i at index i keeps the reply's order ahead of the existing items. A
            // reply [c, b] over [a] gives [c, b, a], whereas inserting each at index 0 would
            // reverse the new items.
            for (int i = 0; i < Moments.Count; i++)
            {

                string PhoneNumber = Moments[i]["PhoneNumber"].ToString();

                JObject joUser = WebAPI.CallGetWebAPI("GetUserByPhoneNumber", "?PhoneNumber=" + PhoneNumber, "GET");

                string userid = (string)joUser["ObroTiaUserID"];
                string NickName = (string)joUser["NickName"];
                string LoginName = (string)joUser["LoginName"];
                string AvatarUrl = (string)joUser["AvatarUrl"];


                string strAddedTime = Moments[i]["AddedTime"].ToString();
                var dt1 = DateTime.Parse(strAddedTime);

                if (dt1.Date == DateTime.Now.Date)
                {
                    strAddedTime = "今天 " + dt1.TimeOfDay.ToString();
                }

                if (dt1.Date == DateTime.Now.Date.AddDays(-1))
                {
                    strAddedTime = "昨天 " + dt1.TimeOfDay.ToString();
                }

                #region 当前发布的说说动态是否已经点赞过

                JObject joIsMomentLikeItAlready = new JObject();
                joIsMomentLikeItAlready.Add("FromAccount", strLoginName);
                joIsMomentLikeItAlready.Add("MomentsID", Moments[i]["MomentsID"].ToString());
                bool bIsLikeItAlready = (bool)WebAPI.CallPostWebAPI("IsMomentLikeItAlready", "POST", joIsMomentLikeItAlready)["IsLikeItAlready"];

                bool bIsLikeItUnAlready = !bIsLikeItAlready;

                #endregion


                ObservableCollection<PicModel> PicList = new ObservableCollection<PicModel>();
                string CurrMomentsID = Moments[i]["MomentsID"].ToString();

                #region 获取评论数和点赞数/获取大图列表  

                JObject joItemCount = WebAPI.CallGetWebAPI("GetRemarksAndLikeItCountByMomentsID", "?MomentsID=" + CurrMomentsID, "GET");
                string strRemarkCount = joItemCount["RemarkListCount"].ToString();
                string LikeCount = joItemCount["LikeItCount"].ToString();

                string[] strPicList = Moments[i]["MomentsPics"].ToString().Split('|');
                if (strPicList.Length > 1)
                {

                    for (int j = 0; j < strPicList.Length - 1; j++)
                    {
                        PicList.Add(new PicModel()
                        {
                            Titile = (j + 1).ToString() + " / " + (strPicList.Length - 1).ToString(),
                            PicUrl = "http://pet.example/upload/moments/" + strPicList[j] + ".jpg"
                        });
                    }
                }
                #endregion

                string curravatar = string.Empty;
                if (!string.IsNullOrEmpty(AvatarUrl))
                {
                    curravatar = "http://pet.example/upload/user/" + userid + "/" + AvatarUrl + ".jpg";
                }
                else {
                    curravatar = "blank_user.png";
                }
                MomentsModel objMomentsModel = new MomentsModel()
                {
                    ID = Moments[i]["ID"].ToString(),
                    LoginName = Moments[i]["LoginName"].ToString(),
                    MomentsID = Moments[i]["MomentsID"].ToString(),
                    MomentsText = Moments[i]["MomentsText"].ToString(),
                    MomentsPic1 = "http://pet.example/upload/moments/" + strPicList[0] + ".jpg",
                    AvatarUrl = curravatar,
                    AddedTime = strAddedTime,
                    UserID = userid,
                    NickName = NickName,
                    RemarkCount = strRemarkCount,
                    LikeItCount = LikeCount,
                    LikeItAlready = bIsLikeItAlready,
                    LikeItUnAlready = bIsLikeItUnAlready,
                    ImagesList = PicList,
                };

                AppGlobalState.DiscoveryMomentsModelList.Insert(i, objMomentsModel);
            }

            // The newer cursor takes the first reply item's time, matching how the full load reads
            // element 0 as the newest.
            if (Moments.Count > 0)
            {
                G_LastNewDiscoveryTime = DateTime.Parse(Moments[0]["AddedTime"].ToString());
                AppGlobalState.DiscoveryLoaded = true;
            }
            else
            {
                lvDiscoveryMomentsList.IsRefreshing = false;
                return;
            }

            lvDiscoveryMomentsList.IsRefreshing = false;
        }



        /// <summary>
        /// Called when the Discovery tab is shown. Before any completed load, it shows the loading
        /// controls, hides the list and enables pTimerForLoadDiscoveryMomentsDelay instead of
        /// loading directly. Once a load has set DiscoveryLoaded, it just rebinds the cached list
        /// with no web calls.
        /// </summary>
        public void LoadDiscoveryMomentsList()
        {
            if (!AppGlobalState.DiscoveryLoaded)
            {
                aiMomentsLoading.IsVisible = true;
                aiMomentsLoading.IsRunning = true;
                MomentsLoading.IsVisible = true;
                lvDiscoveryMomentsList.IsVisible = false;

                AppGlobalState.pTimerForLoadDiscoveryMomentsDelay.Enabled = true;
            }
            else
            {
                lvDiscoveryMomentsList.ItemsSource = AppGlobalState.DiscoveryMomentsModelList;
                lvDiscoveryMomentsList.IsRefreshing = false;
            }
        }


        //////////////////////////////////////////////
        //                                          //
        //                新消息加入                //
        //                                          //
        //////////////////////////////////////////////
        void NewMomentsAdded(object sender, ElapsedEventArgs e)
        {
            // This is the Elapsed handler of a System.Timers timer, which can run off the UI
            // thread, so all control access is marshalled to the main thread. It switches to the
            // Friends panel if needed, loads newer friend moments from G_LastNewMsgTime and
            // scrolls to the first item. It then disables pTimerNewMomentsAdded so the handler
            // does not repeat until the timer is enabled again.
            Device.BeginInvokeOnMainThread(async () =>
            {
                if (!lvFriendMomentsList.IsVisible)
                {
                    SwithMomentsPanel("Friends");
                }
                LoadNewFriendMoments(G_LastNewMsgTime);
                lvFriendMomentsList.ScrollTo(AppGlobalState.MomentsModelList.FirstOrDefault<MomentsModel>(), ScrollToPosition.Start, true);

                AppGlobalState.pTimerNewMomentsAdded.Enabled = false;
            });
        }


        async void btnAddPet_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushModalAsync(new AddPet());
        }

        void ToolbarbtnAddMoments_Clicked(object sender, EventArgs e)
        {
            // Only hides the friends list; no page is opened and nothing is loaded.
            lvFriendMomentsList.IsVisible = false;
        }


        void lvFriendMomentsList_ItemTapped(object sender, ItemTappedEventArgs e)
        {

        }

        void lvFriendMomentsList_ItemAppearing(object sender, ItemVisibilityEventArgs e)
        {
            // Infinite scroll: when the item coming into view is the last one in MomentsModelList,
            // the next older page of friend moments is requested from G_LastOldMsgTime.
            if ((MomentsModel)e.Item == AppGlobalState.MomentsModelList[AppGlobalState.MomentsModelList.Count - 1])
            {
                LoadOldFriendMoments(G_LastOldMsgTime);
            }
        }


        void lvDiscoveryMomentsList_ItemTapped(object sender, ItemTappedEventArgs e)
        {

        }

        void lvDiscoveryMomentsList_ItemAppearing(object sender, ItemVisibilityEventArgs e)
        {
            // When the last Discovery item appears, the next older page is requested; the strict
            // cursor check in LoadOldDiscoveryMoments keeps repeated triggers from appending the
            // same page twice.
            if ((MomentsModel)e.Item == AppGlobalState.DiscoveryMomentsModelList[AppGlobalState.DiscoveryMomentsModelList.Count - 1])
            {
                LoadOldDiscoveryMoments(G_LastOldDiscoveryTime);
            }
        }



        async void BtnAddMoments_Clicked(object sender, EventArgs e)
        {
            // The new-moments timer is stopped before the composer opens, so NewMomentsAdded does
            // not fire unless the timer is enabled again.
            AppGlobalState.pTimerNewMomentsAdded.Enabled = false;
            await Navigation.PushModalAsync(new AddMoments());
        }

        async void BtnChatGroup_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushModalAsync(new GroupList());
        }

        void ClickGestureRecognizer_Clicked(object sender, EventArgs e)
        {
            var btn = (Button)sender;
        }

        async void Button_Clicked(object sender, EventArgs e)
        {
            Button btn = (Button)sender;


            // The button's CommandParameter is written to Preferences as CurrViewUserID before the
            // push, so the value is already set when the UserInfo page is created.
            Preferences.Set("CurrViewUserID", btn.CommandParameter.ToString());
            await Navigation.PushModalAsync(new UserInfo());
        }


        async void ImgbtnRemark_Clicked(object sender, System.EventArgs e)
        {
            // The tapped moment's ID is handed over through AppGlobalState.CurrMomentsID, set
            // before the RemarkList page is created.
            AppGlobalState.CurrMomentsID = ((ImageButton)sender).CommandParameter.ToString();
            await Navigation.PushModalAsync(new RemarkList());
        }

        async void BtnRemark_Clicked(object sender, EventArgs e)
        {
            Button btn = (Button)sender;
            string strMomentsID = btn.CommandParameter.ToString();

            // The chosen option comes back as its label text, so the comparisons below must use
            // exactly the same strings; cancelling or dismissing matches neither and does nothing.
            string strAction = await DisplayActionSheet("做点什么呢？", "取消", null, "点个赞", "发表评论");

            if (strAction == "点个赞")
            {
                LikeIt(strMomentsID);
            }

            if (strAction == "发表评论")
            {
                // As in ImgbtnRemark_Clicked, the moment ID is stored before RemarkList is
                // created.
                AppGlobalState.CurrMomentsID = strMomentsID;
                await Navigation.PushModalAsync(new RemarkList());
            }
        }


        /// <summary>
        /// Shows one list, hides the other and swaps the highlight colours between the two tab
        /// buttons; any name other than "Friends" or "Discovery" changes nothing.
        /// </summary>
        void SwithMomentsPanel(string PanelName)
        {
            switch (PanelName)
            {
                case "Friends":
                    lvFriendMomentsList.IsVisible = true;
                    lvDiscoveryMomentsList.IsVisible = false;
                    btnShowFriend.BackgroundColor = Color.FromHex("#97c5e3");
                    btnShowFriend.TextColor = Color.FromHex("#FFFFFF");
                    btnShowDiscovery.BackgroundColor = Color.FromHex("#f0eeee");
                    btnShowDiscovery.TextColor = Color.FromHex("#777876");
                    break;
                case "Discovery":
                    lvFriendMomentsList.IsVisible = false;
                    lvDiscoveryMomentsList.IsVisible = true;
                    btnShowFriend.BackgroundColor = Color.FromHex("#f0eeee");
                    btnShowFriend.TextColor = Color.FromHex("#777876");
                    btnShowDiscovery.BackgroundColor = Color.FromHex("#97c5e3");
                    btnShowDiscovery.TextColor = Color.FromHex("#FFFFFF");
                    break;
            }
        }

        /// <summary>
        /// The panel is switched first, then its list is loaded or rebound.
        /// </summary>
        void BtnShowFriend_Clicked(object sender, EventArgs e)
        {
            SwithMomentsPanel("Friends");
            LoadFriendMomentsList();
        }

        void BtnShowDiscovery_Clicked(object sender, EventArgs e)
        {
            SwithMomentsPanel("Discovery");
            LoadDiscoveryMomentsList();
        }

        /// <summary>
        /// Pull-to-refresh on the friends list asks for moments newer than G_LastNewMsgTime.
        /// </summary>
        void LvFriendMomentsList_Refreshing(object sender, EventArgs e)
        {
            LoadNewFriendMoments(G_LastNewMsgTime);
        }
    }
}
