/*
 * Lets the signed-in user pick friends and create a chat group from them. The constructor loads
 * the friend list: the user's record holds a '|'-terminated string of login names, and each name
 * is looked up to build a selectable FriendModel bound to the list view. Deleting a friend
 * rewrites that string, posts it back, and reloads the list. Creating a group sends the selected
 * friends plus the creator to an external group service. On success it stores the group on the
 * server, appends the returned group id to each member's '|'-terminated group list, and closes the
 * modal page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ObroTia.Models;
using Xamarin.Forms.MultiSelectListView;
using ImageCircle.Forms.Plugin.Abstractions;
using ObroTia.Utils;
using Xamarin.Essentials;
using Newtonsoft.Json.Linq;

namespace ObroTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddChatGroup : ContentPage
    {
        /// <summary>
        /// Replaced by a new collection on every load, so any selections made before a reload are
        /// lost.
        /// </summary>
        public MultiSelectObservableCollection<FriendModel> FriendModelList { get; set; }
        public void LoadFriendList()
        {
            //从服务器读取好友列表
            string UserID = Preferences.Get("UserID", "");
            // An empty record comes back as the literal "[]", and the method then returns early;
            // the list view keeps its previous source, and FriendModelList stays null on first
            // load.
            string strRet = WebAPI.CallGetWebAPI_String("GetUserInfoDetail", "?UserID=" + UserID, "GET");
            if (strRet == "[]")
            {
                return;
            }
            JObject Json = JObject.Parse(strRet);

            string strAddedFriends = Json["AddedFriends"].ToString();
            if (strAddedFriends == null)
            {
                strAddedFriends = string.Empty;
            }
            // The stored string ends with a separator, so "a|b|" splits into ["a","b",""] and
            // dropping the last entry leaves two names; an empty string splits into [""] and
            // becomes an empty list.
            List<string> FriendList = strAddedFriends.Split('|').ToList<string>();
            FriendList.Remove(FriendList.Last()); //去掉最后一个，因为最后一个总是空
            if (FriendList.Count == 0)
            {
                FriendModelList = new MultiSelectObservableCollection<FriendModel>();
                lvFriendList.ItemsSource = FriendModelList;
                return;
            }

            FriendModelList = new MultiSelectObservableCollection<FriendModel>();

            for (int i = 0; i < FriendList.Count; i++)
            {
                // Makes one lookup per friend in stored order, so the list view shows friends in
                // the order they appear in the string.
                Json = WebAPI.CallGetWebAPI("GetUserByLoginName", "?LoginName=" + FriendList[i], "GET");

                FriendModel Friend = new FriendModel
                {
                    ID = Json["ID"].ToString(),
                    FriendID = Json["ObroTiaUserID"].ToString(),
                    FriendNickName = Json["NickName"].ToString(),
                    FriendLoginName = Json["LoginName"].ToString(),
                    AvatarUrl = "http://media.example/upload/user/" + Json["ObroTiaUserID"].ToString() + "/" + Json["AvatarUrl"].ToString() + ".jpg"
                };

                FriendModelList.Add(Friend);
            }

            lvFriendList.ItemsSource = FriendModelList;
        }

        /// <summary>
        /// Read once in the constructor and used as the identifying phone number in friend-list
        /// updates and as the owner account of a new group.
        /// </summary>
        string G_PhoneNumber = string.Empty;
        public AddChatGroup()
        {
            InitializeComponent();

            btnNavBack.Source = ImageSource.FromResource("ObroTia.Images.circleleft.png");

            G_PhoneNumber = Preferences.Get("LoginUser_PhoneNumber", "");
            entGroupName.Text = string.Empty;

            // Loading runs in the constructor, not in OnAppearing, so coming back from a page
            // pushed from here, such as AddPet, does not refresh the list.
            LoadFriendList();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        async void BtnNavBack_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync(); //返回到调用页面
        }

        async void btnAddPet_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushModalAsync(new AddPet());
        }

        void MiDel_Clicked(object sender, System.EventArgs e)
        {
            // The menu item's CommandParameter carries the friend's login name.
            string strLoginName = ((MenuItem)sender).CommandParameter as string;

            string UserID = Preferences.Get("UserID", "");
            if (UserID == "")
            {
                return;
            }

            JObject Json = WebAPI.CallGetWebAPI("GetUserInfoDetail", "?UserID=" + UserID, "GET");
            // The leading "|" lets the first name match as "|name|", and Substring(1) removes it
            // again. For example, removing "a" from "a|b|" gives "|a|b|", then "|b|", then "b|".
            string strAddedFriends = ("|" + Json["AddedFriends"].ToString()).Replace("|" + strLoginName + "|", "|").Substring(1);

            JObject Updater = new JObject();
            Updater.Add("PhoneNumber", G_PhoneNumber);
            Updater.Add("AddedFriends", strAddedFriends);

            Json = WebAPI.CallPostWebAPI("UpdateUserFriendList", "POST", Updater); //Json 此时哦你给应该是 IsSuccess = true | false

            // The list is reloaded only on success; on failure the view stays unchanged and no
            // message is shown.
            if ((bool)Json["IsSuccess"])
            {
                //重新加载一次好友列表
                LoadFriendList();
            }
        }

        async void BtnCreateChatGroup_Clicked(System.Object sender, System.EventArgs e)
        {
            // Whitespace-only names are trimmed to empty and rejected by the check below.
            string strGroupName = entGroupName.Text.Trim();
            if (string.IsNullOrEmpty(strGroupName))
            {
                await DisplayAlert("提示", "群名称忘记填写了！", "ok");
                return;
            }
            string UserName = Preferences.Get("LoginName", "");
            string UserID = Preferences.Get("UserID", "");

            JObject Json = WebAPI.CallGetWebAPI("GetUserInfoDetail", "?UserID=" + UserID, "GET");

            //构建SDK 所需的group management 参数 1.构建群成员列表
            JArray MemberList = new JArray();
            string strMemberList = string.Empty;

            //把选择的好友都添加到群中
            for (int i = 0; FriendModelList != null && i < FriendModelList.Count; i++)
            {
                if (FriendModelList[i].IsSelected)
                {
                    strMemberList = strMemberList + FriendModelList[i].Data.FriendNickName + "|";
                    JObject Member = new JObject();
                    Member.Add("Member_Account", FriendModelList[i].Data.FriendLoginName);
                    MemberList.Add(Member);
                }
            }

            //再把群创建者本人添加到群中
            JObject Owner = new JObject();
            Owner.Add("Member_Account", UserName);
            MemberList.Add(Owner);


            //构建群参数
            JObject GroupInfo = new JObject();
            GroupInfo.Add("Owner_Account", UserName);
            GroupInfo.Add("Type", "Public");
            GroupInfo.Add("Name", strGroupName);
            GroupInfo.Add("FaceUrl", "http://media.example/upload/chatgroup/637005756414602820.jpg");
            GroupInfo.Add("ApplyJoinOption", "FreeAccess");
            GroupInfo.Add("MemberList", MemberList); //生成的群ID会显示在返回来的json 中

            //SDK http Api 接口的签名
            string sig = "<TIM_USERSIG>";
            string sdkAppID = "<TIM_SDK_APPID>";

            //构造 UTC 时间戳
            var t = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0);
            int time = Convert.ToInt32(t.TotalSeconds);
            Random Rnd = new Random();
            // A new random number is generated for each request and sent in the query string
            // alongside the app id and signature.
            int random = Rnd.Next();
            string strContentType = "json";

            string httpUri = "https://console.tim.qq.com/v4/group_open_http_svc/create_group" + "?sdkappid=" + sdkAppID + "&identifier=admin&usersig=" + sig + "&random=" + random.ToString() + "&contenttype=" + strContentType;

            Json = WebAPI.CallPostThirdPartWebAPI(httpUri, "POST", GroupInfo);
            // Only an "OK" status continues; any other status leaves the page open without a
            // message.
            if (Json["ActionStatus"].ToString() == "OK")
            {
                //创建群已经成功，接下来就把聊天群数据写入服务器
                //需要写入的数据是：谁是群主（OwnerUserID, OwnerAccount）TIM 返回来的 GroupID, GroupName, FaceUrl

                string strGroupId = Json["GroupId"].ToString();

                JObject ChatGroup = new JObject();

                ChatGroup.Add("OwnerUserID", UserID);
                ChatGroup.Add("OwnerAccount", G_PhoneNumber);
                ChatGroup.Add("TIMGroupID", strGroupId); //TIM GroupID
                ChatGroup.Add("GroupName", strGroupName);
                ChatGroup.Add("FaceUrl", "http://media.example/upload/chatgroup/637005756414602820.jpg");

                Json = WebAPI.CallPostWebAPI("AddChatGroup", "POST", ChatGroup);

                //服务器添加群成功后，再生成一份JSON 保存在群成员本地的账号下，以便载入群列表时使用
                //创建群成功后就要生成群成员本地电话账号下的ChatGroupIJoined 值便载入群列表使用

                for (int i = 0; i < MemberList.Count; i++)
                {
                    string strMemberLoginName = MemberList[i]["Member_Account"].ToString();

                    JObject UserInfo = WebAPI.CallGetWebAPI("GetUserByLoginName", "?LoginName=" + strMemberLoginName, "GET");
                    //在刚刚创建好的群加入到成员本地的账号资料里去，用于下载载入群列表

                    string strAddedGroups = (string)UserInfo["AddedGroups"];
                    strAddedGroups = strAddedGroups + strGroupId + "|";

                    JObject Updater = new JObject();
                    // The member's own phone number identifies whose group list the server should
                    // update.
                    Updater.Add("PhoneNumber", UserInfo["PhoneNumber"].ToString()); //这个参数要和服务器交互，身份验证用
                    Updater.Add("AddedGroups", strAddedGroups);

                    Json = WebAPI.CallPostWebAPI("UpdateUserGroupList", "POST", Updater); //Json 此时哦你给应该是 IsSuccess = true | false
                }

                // The flag is stored before the alert and the pop, so it is already set when the
                // calling page reappears.
                Preferences.Set("NewGroupAdded", true);
                await DisplayAlert("提示", "群创建成功！", "ok");
                await Navigation.PopModalAsync(); //返回到调用页面
            }
        }
    }
}
