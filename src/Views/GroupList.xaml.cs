/*
 * Shows the signed-in user's chat groups in two tabs, groups they own and groups they joined, each
 * filled by web API calls keyed on the stored user ID. The constructor loads both lists and hooks
 * handlers onto two timers held in AppGlobalState. One timer polls the server for a pending chat
 * selection and opens the chat page; the other reloads the lists when a stored flag reports a new
 * group. Tapping a joined group posts it as the selection, which the polling handler then picks
 * up, and tapping an owned group opens its editor.
 */
using System;
using System.Collections.Generic;
using ObroTia.Models;
using ObroTia.Utils;
using System.Collections.ObjectModel;
using System.Timers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;
using ObroTia.Global;

namespace ObroTia.Views {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GroupList : ContentPage {

		/// <summary>
		/// Each load method replaces this collection, so after the constructor it holds the joined
		/// list, while each list view keeps the collection it was given.
		/// </summary>
		public ObservableCollection<GroupModel> GroupModelList
		{
			get;
			set;
		}
		/// <summary>
		/// Read once at construction and used as the phone number when posting a group selection.
		/// </summary>
		private string G_PhoneNumber = string.Empty;

        public GroupList() {
            InitializeComponent();

            G_PhoneNumber = Preferences.Get("LoginUser_PhoneNumber", "");

            LoadGroupICreatedList();
            LoadGroupIJoinedList();
            // Handlers are added with += to timers shared through AppGlobalState, so
            // BtnNavBack_Clicked removes them; otherwise they keep running against a closed page.
            AppGlobalState.pTimerMsg.Elapsed += DetectingTalk;
            AppGlobalState.pTimerMsg.AutoReset = true;
            AppGlobalState.pTimerMsg.Enabled = true;

            AppGlobalState.pTimerNewGroupAdded.Elapsed += DetectingNewGroup;
            AppGlobalState.pTimerNewGroupAdded.AutoReset = true;
            AppGlobalState.pTimerNewGroupAdded.Enabled = true;
        }

        // 检测新信息，有新信息到来，自动打开聊天页面
        void DetectingTalk(object sender, ElapsedEventArgs e)
        {
			string PhoneNumber = Preferences.Get("LoginUser_PhoneNumber", "");

            string str_Param = "?phoneNumber=" + PhoneNumber;
            // This runs on the timer's thread, so the blocking web call stays off the UI thread,
            // and only the result handling is moved to the main thread below.
            JObject tSelTo = WebAPI.CallGetWebAPI("GetSelToID", str_Param, "GET");

			Device.BeginInvokeOnMainThread(async () =>
            {
                string KeySelToID = tSelTo["SelToID"].ToString();
                if (KeySelToID != "")
                {
                    // The counter stops a second Chat page from being pushed while ticks keep
                    // arriving, and the message timer is also switched off until OnAppearing turns
                    // it back on.
                    if(AppGlobalState.ChatPageOpenNum < 1)
                    {
                        AppGlobalState.pTimerMsg.Enabled = false;
                        AppGlobalState.ChatPageOpenNum += 1;
                        await Navigation.PushModalAsync(new Chat());
                    }
                }

            });
        }

		// 检测新群组是否新增，有新群组到来，自动刷新页面群组
		void DetectingNewGroup(object sender, ElapsedEventArgs e)
		{
            // The flag is cleared right after the reload is queued, so each raise of the flag
            // yields one refresh.
            if (Preferences.Get("NewGroupAdded", false))
			{
				Device.BeginInvokeOnMainThread(async () =>
				{                    
                    LoadGroupICreatedList();
                    LoadGroupIJoinedList();
                });

				Preferences.Set("NewGroupAdded", false);
			}
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();
			// Restarts both timers whenever the page comes back into view, which undoes the stop
			// made before opening Chat.
			AppGlobalState.pTimerMsg.Enabled = true;
            AppGlobalState.pTimerNewGroupAdded.Enabled = true;
        }

		public void LoadGroupICreatedList()
        {
			string tstr_UserID = Preferences.Get("UserID", "");
			string str_ResponeText = string.Empty;
			str_ResponeText = WebAPI.CallGetWebAPI_String("GetChatGroupListByOwnerUserID", "?OwnerUserID=" + tstr_UserID, "GET");


			// The raw text "[]" is the empty result; anything else is parsed as an array of group
			// objects whose five fields are copied into GroupModel.
			if (str_ResponeText != "[]")
			{
				JArray tJArry = (JArray)JsonConvert.DeserializeObject(str_ResponeText);

				GroupModelList = new ObservableCollection<GroupModel>();

				for (int i = 0; i < tJArry.Count; i++)
				{
					GroupModel tGroupModel = new GroupModel
					{
						ID = tJArry[i]["ID"].ToString(),
						ChatGroupID = tJArry[i]["ChatGroupID"].ToString(),
						GroupName = tJArry[i]["GroupName"].ToString(),
						TIMGroupID = tJArry[i]["TIMGroupID"].ToString(),
						FaceUrl = tJArry[i]["FaceUrl"].ToString()				
					};

					GroupModelList.Add(tGroupModel);
				}

				lvGroupListICreated.ItemsSource = GroupModelList;
                lytGroupICreated.IsVisible = true;
                lytGroupIJoined.IsVisible = false;
			}
            else
            {
                // On an empty result only NoGroups is shown, and the tab layouts keep their
                // current visibility.
                NoGroups.IsVisible = true;
                return;
            }
		}

        public void LoadGroupIJoinedList()
        {
			string tstr_UserID = Preferences.Get("UserID", "");
			string str_ResponeText = string.Empty;

			str_ResponeText = WebAPI.CallGetWebAPI_String("GetUserInfoDetail", "?UserID=" + tstr_UserID, "GET");

			if (str_ResponeText == "[]")
			{
				return;
			}

            // AddedGroups holds group IDs, each followed by '|'.
            string AddedGroups = JObject.Parse(str_ResponeText)["AddedGroups"].ToString();
			if (AddedGroups == null)
            {
                AddedGroups = string.Empty;
            }           

            List<string> GroupIDList = AddedGroups.Split('|').ToList();
            // Split leaves an empty last entry for the trailing '|', so "A|B|" gives ["A","B",""]
            // and two IDs remain. An empty string gives [""], which leaves zero IDs and shows
            // NoGroupsIJoined.
            GroupIDList.Remove(GroupIDList.Last());

            if (GroupIDList.Count == 0)
            {
                NoGroupsIJoined.IsVisible = true;
                return;
            }

            GroupModelList = new ObservableCollection<GroupModel>();


			// The code makes one POST per joined group ID, one after another, and each call
			// returns a single group object.
			for (int i = 0; i < GroupIDList.Count; i++)
            {
                JObject SeqParams = new JObject();
                SeqParams.Add("TIMGroupID", GroupIDList[i]);

                JObject tJObj = WebAPI.CallPostWebAPI("ObtainChatGroupInfo", "POST", SeqParams);

                GroupModel tGroupModel = new GroupModel
                {
                    ID = tJObj["ID"].ToString(),
                    ChatGroupID = tJObj["ChatGroupID"].ToString(),
                    GroupName = tJObj["GroupName"].ToString(),
                    TIMGroupID = tJObj["TIMGroupID"].ToString(),
					FaceUrl = tJObj["FaceUrl"].ToString()
				};

                GroupModelList.Add(tGroupModel);
            }

            lvGroupIJoinedList.ItemsSource = GroupModelList;
		}

		private async void BtnNavBack_Clicked(object sender, EventArgs e)
        {
            AppGlobalState.pTimerMsg.Elapsed -= DetectingTalk;
            AppGlobalState.pTimerNewGroupAdded.Elapsed -= DetectingNewGroup;
            await Navigation.PopModalAsync();
        }

        protected override bool OnBackButtonPressed()
        {
            // The back key closes the page as the back button does, releasing its timer handlers first.
            BtnNavBack_Clicked(this, EventArgs.Empty);
            // Returning true suppresses the platform's default back handling, so only the modal
            // pop above closes the page.
            return true;
        }

        private async void MiDel_Clicked(object sender, EventArgs e)
        {
            await DisplayAlert("不好意思", "退群功能还没苏醒", "ok");
        }

        private void BtnGroupICreated_Clicked(object sender, EventArgs e)
        {
            // The two tab buttons swap colours: the active tab gets white text on blue and the
            // other gets grey text on light grey.
            btnGroupICreated.TextColor = ColorConverters.FromHex("#FFFFFF");
			btnGroupICreated.BackgroundColor = ColorConverters.FromHex("#97c5e3");

			btnGroupIJoined.TextColor = ColorConverters.FromHex("#777876");
			btnGroupIJoined.BackgroundColor = ColorConverters.FromHex("#f0eeee");

            lytGroupICreated.IsVisible = true;
            lytGroupIJoined.IsVisible = false;
        }

        private void BtnGroupIJoined_Clicked(object sender, EventArgs e)
        {
			btnGroupICreated.TextColor = ColorConverters.FromHex("#777876"); 
			btnGroupICreated.BackgroundColor = ColorConverters.FromHex("#f0eeee");

			btnGroupIJoined.TextColor = ColorConverters.FromHex("#FFFFFF");
			btnGroupIJoined.BackgroundColor = ColorConverters.FromHex("#97c5e3");

            lytGroupICreated.IsVisible = false;
            lytGroupIJoined.IsVisible = true;
        }

		private async void LvGroupIJoinedList_ItemTapped(object sender, ItemTappedEventArgs e)
		{
            GroupModel tGroupModel = e.Item as GroupModel;

            JObject tSeqParams = new JObject();
            tSeqParams.Add("PhoneNumber", G_PhoneNumber);
            // Posting this selection is what makes the GetSelToID poll in DetectingTalk return a
            // non-empty SelToID, which then opens Chat.
            tSeqParams.Add("SelToID", tGroupModel.TIMGroupID);
            tSeqParams.Add("SelType", "GROUP");

            WebAPI.CallPostWebAPI("UpdateSelToID", "POST", tSeqParams);
		}

		private async void LvGroupICreatedList_ItemTapped(object sender, ItemTappedEventArgs e)
		{
			GroupModel tGroupModel = e.Item as GroupModel;

            // The group to edit reaches EditChatGroup through global state rather than through its
            // constructor.
            AppGlobalState.CurrEditTIMGroupID = tGroupModel.TIMGroupID;
			await Navigation.PushModalAsync(new EditChatGroup());
		}

        private async void BtnAddNewGroup_Clicked(object sender, EventArgs e)
        {
            

            await Navigation.PushModalAsync(new AddChatGroup());
        }

        private async void BtnSearchGroup_Clicked(object sender, EventArgs e)
		{
			await Navigation.PushModalAsync(new SearchGroup());
		}

        //退群
		private async void BtnExitGroup_Clicked(object sender, EventArgs e)
		{
			// The button's CommandParameter carries the group ID, which is used both in the
			// removal request and to edit the stored group list.
			Button tButton = (Button)sender;
			string tstr_LoginName = Preferences.Get("LoginName", "");

            JArray Members_Account = new JArray
			{

				tstr_LoginName
			};

            JObject MemberToDel = new JObject
			{

				{ "GroupId",tButton.CommandParameter.ToString()},
				{ "MemberToDel_Account",Members_Account}

			};

            string UserSig = "YOUR_ADMIN_USERSIG";
			int Random = new Random().Next();
			string SDKAppID = "YOUR_SDKAPPID";

			// The member is first removed through an external group service, and the user's stored
			// list changes only if the response's ActionStatus is "OK".
			JObject tDeleteRlt = WebAPI.CallPostThirdPartWebAPI($"https://console.tim.qq.com/v4/group_open_http_svc/delete_group_member?sdkappid={SDKAppID}&identifier=admin&usersig={UserSig}&random={Random.ToString()}&contenttype=json", "POST", MemberToDel);
			if (tDeleteRlt["ActionStatus"].ToString() == "OK")
			{
				string tLoginName = Preferences.Get("LoginName", "");
				JObject tUserInfo = WebAPI.CallGetWebAPI("GetUserByLoginName", "?LoginName=" + tLoginName, "GET");

                string AddedGroups = (string)tUserInfo["AddedGroups"];
                // Removes the "ID|" entry, so leaving group B from "A|B|" yields "A|" and keeps
                // the trailing-separator format that LoadGroupIJoinedList expects.
                AddedGroups = AddedGroups.Replace(tButton.CommandParameter.ToString() + "|", "");

				JObject tUpdateParam = new JObject
				{
					{"PhoneNumber", tUserInfo["PhoneNumber"].ToString()},
					{"AddedGroups", AddedGroups}
				};

				WebAPI.CallPostWebAPI("UpdateUserGroupList", "POST", tUpdateParam);

                // Rebuilds the joined list from the updated record before the confirmation is
                // shown.
                LoadGroupIJoinedList();
                await DisplayAlert("提示", "已退群", "ok");
            }
		}
	}
}
