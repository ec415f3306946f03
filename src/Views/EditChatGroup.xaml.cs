/*
 * Drives a page for editing one chat group, with two tabs: the current members and the login
 * user's friends who are not yet in the group. Members come from the group REST service through an
 * admin request, and each member costs one more app API call to build an avatar URL. Friends come
 * from the user's pipe-separated AddedFriends string and are filtered against MemberModelList, so
 * members must be loaded first; the constructor does that. Removing or adding selected rows calls
 * the group service, reloads the lists, then rewrites each affected user's AddedGroups string
 * through the app API. The two loaded flags decide what OnAppearing and the tab buttons reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ImageCircle.Forms.Plugin.Abstractions;

using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Xamarin.Forms.MultiSelectListView;
using ObroTia.Global;
using ObroTia.Models;
using ObroTia.Utils;

namespace ObroTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EditChatGroup : ContentPage
    {
        /// <summary>
        /// 群组成员数据表
        /// </summary>
        public MultiSelectObservableCollection<GroupMemberModel> MemberModelList { get; set; }
        /// <summary>
        /// 群外好友列表
        /// </summary>
        public MultiSelectObservableCollection<FriendModel> FriendModelList { get; set; } = new MultiSelectObservableCollection<FriendModel>();

        /// <summary>
        /// 本页已加载过群组成员列表
        /// </summary>
        bool bMemberLoaded=false;
        /// <summary>
        /// 本页已加载过本群外好友列表
        /// </summary>
        bool bFriendsLoaded;


        /// <summary>
        /// 加载群组成员列表
        /// </summary>
        public void LoadMemberList()
        {
            // A new collection is built on every call, so a reload drops all row selections; it is
            // bound to lvMemberList below.
            MemberModelList = new MultiSelectObservableCollection<GroupMemberModel>();
            //管理员UserSig
            string usersig = "YOUR_USER_SIG";
            // A fresh random number goes into the URL's random parameter on each request.
            int random = new Random().Next();//随机数
            string sdkappid = "YOUR_SDK_APP_ID";//应用ID

            //(3)拼接API 请求URL 
            string urlapi_get_group_member_info = "https://console.tim.qq.com/v4/group_open_http_svc/get_group_member_info?sdkappid=" + sdkappid + "&identifier=admin&usersig=" + usersig + "&random=" + random + "&contenttype=json";//(3.1)RESTFUL API-get_group_member_info
                                                                                                                                                                                                                                  //请求参数（JSON格式） 
            JObject joget_group_member_info_request = new JObject();
            // The edited group's ID is read from shared global state, and every group call on this
            // page uses that same ID.
            joget_group_member_info_request.Add("GroupId", AppGlobalState.CurrEditTIMGroupID);

            //(4)发送HTTP POST方法REST API请求（以webApi方法发送Json数据） 
            //所有HTTP请求的 Header 中“Content-Type”字段必须设置为"application/json"；
            //POST请求包体必须是JSON格式数据，UTF-8编码，推荐以这种方式调用所有API
            JObject joget_group_member_info_resp = WebAPI.CallPostThirdPartWebAPI(urlapi_get_group_member_info,"POST", joget_group_member_info_request);
            // The list is filled only when the service answers "OK". Otherwise an empty list is
            // still bound and the page still counts as loaded.
            if ((string)joget_group_member_info_resp["ActionStatus"] == "OK")
            {
                // MemberList is turned back into text and parsed again to get a JArray of member
                // objects.
                JArray ja_jo_MemberList = (JArray)JsonConvert.DeserializeObject(joget_group_member_info_resp["MemberList"].ToString());
                //循环提取MemberList中的每个对象项
                for (int j = 0; j < ja_jo_MemberList.Count; j++)
                {
                    // Each member costs one app API call for its user ID and avatar name, so a
                    // group of N members takes N+1 requests.
                    JObject jo_UserInfo = WebAPI.CallGetWebAPI("GetUserByLoginName", "?LoginName=" + ja_jo_MemberList[j]["Member_Account"].ToString(), "GET");
                    // Other handlers reach these fields through the row's Data, for example
                    // Data.Member_Account when deleting.
                    GroupMemberModel model = new GroupMemberModel
                    {
                        Member_Account = ja_jo_MemberList[j]["Member_Account"].ToString(),
                        Role = ja_jo_MemberList[j]["Role"].ToString(),
                        AvatarUrl = "http://pet.example/upload/user/" + jo_UserInfo["ObroTiaUserID"].ToString() + "/" + jo_UserInfo["AvatarUrl"].ToString() + ".jpg",
                    };
                    MemberModelList.Add(model);
                }
            }


            //加载数据
            lvMemberList.ItemsSource = MemberModelList;
            // This is set even when the service did not answer OK, so OnAppearing will not retry.
            bMemberLoaded = true;
        }

        /// <summary>
        /// 加载用户所有的好友列表
        /// </summary>
        public void LoadFriendList()
        {

            //获取当前登录成员的好友列表
            string LoginUserID = Preferences.Get("UserID", "");
            // The raw string is fetched so that an empty "[]" reply can be caught before
            // JObject.Parse runs.
            string jar = WebAPI.CallGetWebAPI_String("GetUserInfoDetail", "?UserID=" + LoginUserID, "GET");
            if (jar == "[]")
            {
                // Returning here leaves bFriendsLoaded false, so the next OnAppearing tries again.
                return;
            }

            JObject jo = JObject.Parse(jar);
            string AddedFriends = jo["AddedFriends"].ToString();
            AddedFriends = AddedFriends ?? String.Empty;
            // AddedFriends holds login names, each followed by '|'. For example "a|b|" splits into
            // "a", "b" and "", and the empty last entry is removed on the next line.
            List<string> PhoneNumberList = (AddedFriends.Split('|')).ToList();
            PhoneNumberList.Remove(PhoneNumberList.Last());
            // With no friends, an empty list is bound and the method returns without setting
            // bFriendsLoaded.
            if (PhoneNumberList.Count == 0)
            {
                FriendModelList = new MultiSelectObservableCollection<FriendModel>();
                lvFriendList.ItemsSource = FriendModelList;
                return;
            }
            FriendModelList = new MultiSelectObservableCollection<FriendModel>();
            for (int i = 0; i < PhoneNumberList.Count; i++)
            {
                // One lookup per friend fills the row and builds its avatar URL in the same way as
                // LoadMemberList.
                jo = WebAPI.CallGetWebAPI("GetUserByLoginName", "?LoginName=" + PhoneNumberList[i], "GET");
                FriendModel model = new FriendModel();
                model.ID = jo["ID"].ToString();
                model.FriendID = jo["ObroTiaUserID"].ToString();
                model.FriendNickName = jo["NickName"].ToString();
                model.FriendLoginName = jo["LoginName"].ToString();
                model.AvatarUrl = "http://pet.example/upload/user/" + jo["ObroTiaUserID"].ToString() + "/" + jo["AvatarUrl"].ToString() + ".jpg";

                //判断该好友是否已在本群中
                int j;
                // This is a linear search of the current members, comparing the friend's login
                // name with Member_Account. It needs MemberModelList to be loaded already.
                for (j = 0; j < MemberModelList.Count; j++)
                {
                    if (jo["LoginName"].ToString() == MemberModelList[j].Data.Member_Account)
                    {
                        break;
                    }
                }
                // j reaches Count only when the loop found no match, meaning this friend is not in
                // the group.
                if (j == MemberModelList.Count)//不在群中的好友加入可选标群好友列表
                {
                    FriendModelList.Add(model);
                }
            }
            // Only friends outside the group are listed, so each one can be picked and added.
            lvFriendList.ItemsSource = FriendModelList;
            bFriendsLoaded = true;
        }


        /// <summary>
        /// The login user's phone number, read once in the constructor, is the key MiDel_Clicked
        /// sends when saving the friend list.
        /// </summary>
        string G_PhoneNumber = string.Empty;

        public EditChatGroup()
        {
            InitializeComponent();
            btnNavBack.Source = ImageSource.FromResource("ObroTia.Images.circleleft.png");
            G_PhoneNumber = Preferences.Get("LoginUser_PhoneNumber", "");

            //获取聊天群信息
            JObject jo = new JObject();
            jo.Add("TIMGroupID", AppGlobalState.CurrEditTIMGroupID);
            // The group name is fetched synchronously before the page first shows.
            JObject jar = WebAPI.CallPostWebAPI("ObtainChatGroupInfo", "POST", jo);
            lblGroupName.Text = jar["GroupName"].ToString();


            //加载成员列表
            LoadMemberList();
            // The member tab is visible first. The friend list is loaded later, in OnAppearing,
            // after the members exist.
            lytGroupMember.IsVisible = true;
            lytGroupAddFriend.IsVisible = false;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // The constructor has already loaded the members, so usually only the friends load
            // here. The flags make a return to the page reload only what a handler marked stale.
            if (!bMemberLoaded)
            {
                LoadMemberList();
            }
            if (!bFriendsLoaded)
            {
                LoadFriendList();
            }
        }

        private async void BtnNavBack_Clicked(object sender, EventArgs e)
        {
            // The page is shown modally, so going back pops it off the modal stack.
            await Navigation.PopModalAsync();
        }

        private async void btnAddPet_Clicked(object sender, EventArgs e)
        {
            // AddPet is opened as another modal page on top of this one.
            await Navigation.PushModalAsync(new AddPet());
        }

        /// <summary>
        /// 响应好友列表项的删除事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MiDel_Clicked(object sender, EventArgs e)
        {
            //取得当前登录成员自己的ID
            string strDelPhoneNumber = ((MenuItem)sender).CommandParameter as string;
            // With no stored user ID the handler does nothing.
            string MyUserID = Preferences.Get("UserID", "");
            if (MyUserID == "")
            {
                return;
            }

            //获取当前登录成员的好友列表
            JObject jar = WebAPI.CallGetWebAPI("GetUserInfoDetail", "?UserID=" + MyUserID, "GET");
            // A leading '|' is added so the first entry can also match. For example, deleting b
            // from "a|b|c|": "|a|b|c|" becomes "|a|c|" after the replace, and Substring(1) gives
            // "a|c|".
            string strAddedFriends = ("|" + jar["AddedFriends"].ToString()).Replace(("|" + strDelPhoneNumber + "|"), "|").Substring(1);


            //通过端口存储修改后的好友列表
            JObject jo = new JObject();
            // The user record is identified by the stored phone number, not by the user ID read
            // above.
            jo.Add("PhoneNumber", G_PhoneNumber);
            jo.Add("AddedFriends", strAddedFriends);
            JObject jar2 = WebAPI.CallPostWebAPI("UpdateUserFriendList", "POST", jo);
            // Only a successful save reloads the friend list, which rebinds lvFriendList.
            if ((bool)jar2["IsSuccess"])
            {
                LoadFriendList();
            }
        }

 
        /// <summary>
        /// 显示当前的编辑群成员列表
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnGroupMember_Clicked(object sender, EventArgs e)
        {
            //当前选的编辑项是群成员
            btnGroupMember.TextColor = Xamarin.Essentials.ColorConverters.FromHex("#FFFFFF");
            // The active tab gets white text on blue, and the other tab gets grey text on a light
            // background.
            btnGroupMember.BackgroundColor = Xamarin.Essentials.ColorConverters.FromHex("#97c5e3");
            btnGroupAddFriend.TextColor = Xamarin.Essentials.ColorConverters.FromHex("#777876");
            btnGroupAddFriend.BackgroundColor = Xamarin.Essentials.ColorConverters.FromHex("#f0eeee");
            lytGroupMember.IsVisible = true;
            lytGroupAddFriend.IsVisible = false;
            if (!bMemberLoaded)
            {
                LoadMemberList();//如果没加载过群成员，则加载一次。本方法只会加载一次，之后保留在数据表MemberModelList中
            }
        }
        /// <summary>
        /// 从本群外，还有为好友的列表中将群添加进群中
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnGroupAddFriend_Clicked(object sender, EventArgs e)
        {
            //当前选的编辑项是群好友
            btnGroupMember.TextColor = Xamarin.Essentials.ColorConverters.FromHex("#777876");
            // These are the same colours as in BtnGroupMember_Clicked, with the two buttons
            // swapped.
            btnGroupMember.BackgroundColor = Xamarin.Essentials.ColorConverters.FromHex("#f0eeee");
            btnGroupAddFriend.TextColor = Xamarin.Essentials.ColorConverters.FromHex("#FFFFFF");
            btnGroupAddFriend.BackgroundColor = Xamarin.Essentials.ColorConverters.FromHex("#97c5e3");
            lytGroupMember.IsVisible = false;
            lytGroupAddFriend.IsVisible = true;

            if (!bFriendsLoaded)
            {
                LoadFriendList();//如果没加载过好友列表，则加载一次。本方法只会加载一次，之后保留在数据表FriendModelList中
            }
        }

        private async void BtnDelMembers_Clicked(object sender, EventArgs e)
        {
            //设置本群成员中被选中要删除的成员
            JArray ja_MemberToDel_Account = new JArray();

            // This collects the accounts of the selected member rows. With no selection the
            // request still goes out with an empty array.
            for (int i = 0; i < MemberModelList.Count; i++)
            {
                if (MemberModelList[i].IsSelected)
                {
                    ja_MemberToDel_Account.Add(MemberModelList[i].Data.Member_Account);
                }
            }



            //管理员UserSig
            string usersig = "YOUR_USER_SIG";
            int random = new Random().Next(); //随机数
            string sdkappid = "YOUR_SDK_APP_ID";//应用ID

            // (3)拼接API请求URL 
            string urlapi_delete_group_member = "https://console.tim.qq.com/v4/group_open_http_svc/delete_group_member?sdkappid=" + sdkappid + "&identifier=admin&usersig=" + usersig + "&random=" + random + "&contenttype=json";//(3.1)RESTFUL API-delete_group_member
            // 请求参数（JSON格式）
            JObject jodelete_group_member_request = new JObject();
            jodelete_group_member_request.Add("GroupId", AppGlobalState.CurrEditTIMGroupID);
            // MemberToDel_Account is a plain JSON array of account strings.
            jodelete_group_member_request.Add("MemberToDel_Account", ja_MemberToDel_Account);



            // (4)发送HTTP POST方法REST API请求（以webApi方法发送Json数据） 
            JObject jodelete_group_member_resp = WebAPI.CallPostThirdPartWebAPI(urlapi_delete_group_member, "POST",jodelete_group_member_request);
            // On success the members are reloaded. The friend list is marked stale so removed
            // members show up again as friends to add.
            if (jodelete_group_member_resp["ActionStatus"].ToString() == "OK")
            {
                LoadMemberList();
                bFriendsLoaded = false;//需要重载好友列表
                //为所有删除的成员更新其所在群列表
                for (int i = 0; i < ja_MemberToDel_Account.Count; i++)
                {
                    string Member_Account = ja_MemberToDel_Account[i].ToString();

                    JObject jo = WebAPI.CallGetWebAPI("GetUserByLoginName", "?LoginName=" + Member_Account, "GET");
                    string AddedGroups = (string)jo["AddedGroups"];
                    // AddedGroups holds group IDs, each followed by '|'. Removing "ID|" takes this
                    // group out; for example "g1|g2|" without g1 becomes "g2|".
                    AddedGroups = AddedGroups.Replace((AppGlobalState.CurrEditTIMGroupID + "|"), "");


                    JObject jo2 = new JObject();
                    jo2.Add("PhoneNumber", jo["PhoneNumber"].ToString());
                    jo2.Add("AddedGroups", AddedGroups);
                    // Each removed member's record is updated by phone number, one request per
                    // account.
                    JObject jar2 = WebAPI.CallPostWebAPI("UpdateUserGroupList", "POST", jo2);
                }


                await DisplayAlert("提示", "已将选定成员删除！", "ok");
            }
        }

        private async void BtnEditChatGroup_Clicked(object sender, EventArgs e)
        {

            //为将好友加入群聊设置[必选]的JSONArray的结构数组
            JArray ja_MemberList = new JArray();

            // Every selected friend becomes a {"Member_Account": loginName} object, the item shape
            // the add request expects in MemberList.
            for (int i = 0; i < FriendModelList.Count; i++)
            {
                if (FriendModelList[i].IsSelected)
                {
                    JObject newitem = new JObject();
                    newitem.Add("Member_Account", FriendModelList[i].Data.FriendLoginName);
                    ja_MemberList.Add(newitem);
                }
            }



            //管理员UserSig
            string usersig = "YOUR_USER_SIG";
            int random = new Random().Next();//随机数
            string sdkappid = "YOUR_SDK_APP_ID";//应用ID

            // (3)拼接API请求URL 
            string urlapi_add_group_member = "https://console.tim.qq.com/v4/group_open_http_svc/add_group_member?sdkappid=" + sdkappid + "&identifier=admin&usersig=" + usersig + "&random=" + random + "&contenttype=json";//(3.1)RESTFUL API-add_group_member
                                                                                                                                                                                                                         //请求参数（JSON格式）
            JObject joadd_group_member_request = new JObject();
            joadd_group_member_request.Add("GroupId", AppGlobalState.CurrEditTIMGroupID);
            joadd_group_member_request.Add("MemberList", ja_MemberList);




            // (4)发送HTTP POST方法REST API请求（以webApi方法发送Json数据） 
            JObject joadd_group_member_resp = WebAPI.CallPostThirdPartWebAPI(urlapi_add_group_member, "POST", joadd_group_member_request);
            if (joadd_group_member_resp["ActionStatus"].ToString() == "OK")
            {
                // Reloading members first matters because LoadFriendList filters against
                // MemberModelList, so the friends just added drop out of the friend list.
                LoadMemberList();
                LoadFriendList();
                // Clearing the flag after the reload makes the next OnAppearing or member-tab
                // click load the members again.
                bMemberLoaded = false;
                for (int i = 0; i < ja_MemberList.Count; i++)
                {
                    string Member_Account = ja_MemberList[i]["Member_Account"].ToString();

                    JObject jo = WebAPI.CallGetWebAPI("GetUserByLoginName", "?LoginName=" + Member_Account, "GET");
                    string AddedGroups = (string)jo["AddedGroups"];
                    // This keeps the trailing '|' format. For example "g1|" becomes "g1|G|". A
                    // null AddedGroups counts as empty in the concatenation, giving "G|".
                    AddedGroups = (AddedGroups + AppGlobalState.CurrEditTIMGroupID + "|");


                    JObject jo2 = new JObject();
                    jo2.Add("PhoneNumber", jo["PhoneNumber"].ToString());
                    jo2.Add("AddedGroups", AddedGroups);
                    // Each added account's record is saved with the new group list, one request
                    // per account.
                    JObject jar2 = WebAPI.CallPostWebAPI("UpdateUserGroupList", "POST", jo2);
                }

                // The confirmation appears only after every per-user update has run.
                await DisplayAlert("提示", "已将选定好友拉进聊天群！", "ok");
            }
        }
    }
}
