/*
 * Shows a chat screen for the logged-in phone number. A web view loads the message list from the
 * server, and the title comes from the server's current chat target: a user nickname for
 * one-to-one chats, otherwise a group name. That target is read with GetSelToID. Every exit path
 * clears it with GetSelToIDEmpty and resets AppGlobalState.ChatPageOpenNum to 0. Sending a message
 * posts a single text element to the IM REST endpoint for one-to-one or group chat, chosen by
 * SelType, and one-to-one messages are then also recorded with AddMsg.
 */
using System;
using System.Collections.Generic;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http.Headers;

using System.Net.Http;

using ObroTia.Models;
using ObroTia.Utils;
using ObroTia.Global;

using Rg.Plugins.Popup.Services;
using Plugin.Media;
using Plugin.Media.Abstractions;

using SkiaSharp;
using Stormlion.PhotoBrowser;


namespace ObroTia.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class Chat : ContentPage
	{
		/// <summary>
		/// Set in the constructor and again on every OnAppearing. It feeds only the message-list
		/// URL and the GetSelToID query; the exit and send handlers read the preference directly.
		/// </summary>
		string G_PhoneNumber = string.Empty;

		public Chat()
		{
			InitializeComponent();

			this.btnNavBack.Source = ImageSource.FromResource("ObroTia.Images.circleleft.png");

			string LoginUserPhoneNum = Preferences.Get("LoginUser_PhoneNumber", "");
			// An empty preference, which is also the default when the key is absent, falls back to
			// a fixed number, so the page still builds a full URL.
			if (LoginUserPhoneNum == "")
			{
				LoginUserPhoneNum = "13000000000";
			}

			G_PhoneNumber = LoginUserPhoneNum;

			// The V parameter is the current tick count, so each assignment gives the web view a
			// different URL than the previous load.
			string MsgListUrl = "http://chat-server.example/TIM/MsgList.aspx" +
				"?PhoneNumber=" + G_PhoneNumber + "&V=" + DateTime.Now.Ticks.ToString();

			this.webViewMsgList.Source = MsgListUrl;

			this.editMsgToSend.Text = string.Empty;
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();

			string LoginUserPhoneNum = Preferences.Get("LoginUser_PhoneNumber", "");
			if (LoginUserPhoneNum == "")
			{
				LoginUserPhoneNum = "13000000000";
			}

			G_PhoneNumber = LoginUserPhoneNum;

			string MsgListUrl = "http://chat-server.example/TIM/MsgList.aspx" +
				"?PhoneNumber=" + G_PhoneNumber + "&V=" + DateTime.Now.Ticks.ToString();
			// The list is loaded in the constructor and reloaded here each time the page appears,
			// so returning to the page shows a fresh list.
			this.webViewMsgList.Source = MsgListUrl;

			string qParamTxt = "?PhoneNumber=" + G_PhoneNumber;
			// CallGetWebAPI hands back the JSON object directly, so the title is set only after
			// the reply arrives.
			JObject jsonSelToID = WebAPI.CallGetWebAPI("GetSelToID", qParamTxt, "GET");
			//  写入名称 

			var SelTypeStr = jsonSelToID["SelType"].ToString();
			// Only the exact value "C2C" takes the nickname path. Every other SelType is treated
			// as a group ID and looked up through ObtainChatGroupInfo.
			if (SelTypeStr == "C2C")
			{
				var SelToID = jsonSelToID["SelToID"].ToString();
				JObject GetUserNickNameObj = WebAPI.CallGetWebAPI("GetUserNickName", "?SelToID=" + SelToID, "GET");

				lblTitle.Text = "正在与" + GetUserNickNameObj["NickName"].ToString() + "聊天";
			}
			else
			{
				var SelToID = jsonSelToID["SelToID"].ToString();

				JObject jsontemp = new JObject();
				jsontemp.Add("TIMGroupID", SelToID);
				JObject JsonPostObj = WebAPI.CallPostWebAPI("ObtainChatGroupInfo", "POST", jsontemp);
				lblTitle.Text = JsonPostObj["GroupName"].ToString(); 
			}

		}

		protected override bool OnBackButtonPressed()
		{
			// The base result is ignored. Returning true tells Xamarin.Forms the back press was
			// handled, so this method does not pop the page; it only clears the server-side target
			// and the global counter.
			base.OnBackButtonPressed();


			string LoginUserPhoneNum = Preferences.Get("LoginUser_PhoneNumber", "");
			var phoneNumber1 = "?phoneNumber=" + LoginUserPhoneNum;
			WebAPI.CallGetWebAPI("GetSelToIDEmpty", phoneNumber1, "GET");

			ObroTia.Global.AppGlobalState.ChatPageOpenNum = 0;

			return true;
		}


		async void ToolbarItem_Clicked(object sender, EventArgs e)
		{
			Preferences.Remove("CurrViewUserID");

			string LoginUserPhoneNum = Preferences.Get("LoginUser_PhoneNumber", "");
			var phoneNumber1 = "?phoneNumber=" + LoginUserPhoneNum;
			WebAPI.CallGetWebAPI("GetSelToIDEmpty", phoneNumber1, "GET");

			ObroTia.Global.AppGlobalState.ChatPageOpenNum = 0;

			await Navigation.PopModalAsync();
		}


		private async void BtnNavBack_Clicked(object sender, EventArgs e)
		{
			//  清空 当前查看的 用户账户
			Preferences.Remove("CurrViewUserID");


			string LoginUserPhoneNum = Preferences.Get("LoginUser_PhoneNumber", "");
			var phoneNumber1 = "?phoneNumber=" + LoginUserPhoneNum;
			WebAPI.CallGetWebAPI("GetSelToIDEmpty", phoneNumber1, "GET");

			ObroTia.Global.AppGlobalState.ChatPageOpenNum = 0;

			await Navigation.PopModalAsync();
		}


		private void BtnSendMsg_Clicked(object sender, EventArgs e)
		{
			// Whitespace-only input trims to "" and is refused with an alert before any server
			// call.
			if (this.editMsgToSend.Text.Trim() == "")
			{
				this.DisplayAlert("提示", "发送内容不能为空", "知道了");
				return;
			}

			string loMsgContent = this.editMsgToSend.Text.Trim();

			string LoginUserPhoneNum = Preferences.Get("LoginUser_PhoneNumber", "");

			string FromAccount = Preferences.Get("LoginName", "");

			string phoneNumber1 = "?phoneNumber=" + LoginUserPhoneNum;
			// The target is fetched again at send time rather than taken from OnAppearing, so it
			// reflects the server's value at the moment of sending.
			JObject jsonSelToID = WebAPI.CallGetWebAPI("GetSelToID", phoneNumber1, "GET");

			string SelToID = (string)jsonSelToID["SelToID"];
			string SelType = (string)jsonSelToID["SelType"];

			string usersig = "YOUR_USER_SIG";
			// The same random value goes into the URL's random parameter and into the body's
			// MsgRandom or Random field.
			int randomvalue = new Random().Next();
			int MsgTimeStamp = 0;
			JObject jsontemp = new JObject();
			//  SelType 为 GROUP 或 C2C 


			//  https://cloud.tencent.com/document/product/269/2570
			string sdkAppID = "YOUR_SDK_APP_ID";

			DateTime unixEpoch1 = new DateTime(1970, 1, 1, 0, 0, 0, 0);

			// 获得秒级时间戳
			MsgTimeStamp = Convert.ToInt32((DateTime.UtcNow - unixEpoch1).TotalSeconds);

			// The C2C and GROUP checks are independent. A SelType matching neither sends nothing,
			// yet the editor is still cleared below.
			if (SelType == "C2C")
			{
				string RestURL = "https://console.tim.qq.com/v4/openim/sendmsg?sdkappid=" + sdkAppID +
					"&identifier=admin&usersig=" + usersig + "&random=" + randomvalue.ToString() + "&contenttype=json";
				jsontemp.Add("SyncOtherMachine", 1); //用来判断消息同步到发送方同时端的 1 是 0 否
				jsontemp.Add("From_Account", FromAccount); //发送者账号
				jsontemp.Add("To_Account", SelToID); //接受者账号
				jsontemp.Add("MsgRandom", randomvalue);
				jsontemp.Add("MsgTimeStamp", MsgTimeStamp);
				JArray MsgBodyItems = new JArray();

				JObject MsgBodyItem = new JObject();
				JObject MsgContent = new JObject();
				MsgBodyItem.Add("MsgType", "TIMTextElem"); //Face, Text, Custom,   Image, Sound, Location, Video, File
				MsgContent.Add("Text", loMsgContent); //消息文本
				MsgBodyItem.Add("MsgContent", MsgContent);

				MsgBodyItems.Add(MsgBodyItem);

				jsontemp.Add("MsgBody", MsgBodyItems);

				WebAPI.CallPostThirdPartWebAPI(RestURL, "POST", jsontemp);


			}
			if (SelType == "GROUP")
			{
				//  群聊  https://cloud.tencent.com/document/product/269/2282#.E5.8F.91.E9.80.81.E7.BE.A4.E7.BB.84.E6.B6.88.E6.81.AF

				string RestURL = "https://console.tim.qq.com/v4/group_open_http_svc/send_group_msg?sdkappid=" + sdkAppID +
					"&identifier=admin&usersig=" + usersig + "&random=" + randomvalue.ToString() + "&contenttype=json";
				jsontemp.Add("GroupId", SelToID);
				jsontemp.Add("From_Account", FromAccount); //发送者账号
				jsontemp.Add("Random", randomvalue);
				jsontemp.Add("MsgPriority", "Normal");
				JArray MsgBodyItems = new JArray();

				JObject MsgBodyItem = new JObject();
				JObject MsgContent = new JObject();
				MsgBodyItem.Add("MsgType", "TIMTextElem"); //Face, Text, Custom,   Image, Sound, Location, Video, File
				MsgContent.Add("Text", loMsgContent); //消息文本
				MsgBodyItem.Add("MsgContent", MsgContent);

				MsgBodyItems.Add(MsgBodyItem);
				jsontemp.Add("MsgBody", MsgBodyItems);

				WebAPI.CallPostThirdPartWebAPI(RestURL, "POST", jsontemp);


			}

			// The editor is cleared after the post call regardless of what the IM service replied.
			this.editMsgToSend.Text = string.Empty;


			// The local record always carries MsgMatter "ChatC2C" and an empty MomentsID.
			JObject jsonNewMsg = new JObject();
			jsonNewMsg.Add("PhoneNumber", LoginUserPhoneNum);
			jsonNewMsg.Add("MsgContent", loMsgContent);
			jsonNewMsg.Add("MsgType", "TIMTextElem");
			jsonNewMsg.Add("MsgMatter", "ChatC2C");
			jsonNewMsg.Add("FromAccount", FromAccount); //发送者账号
			jsonNewMsg.Add("ToAccount", SelToID);
			jsonNewMsg.Add("MomentsID", Guid.Empty);

			// Only one-to-one sends are recorded on the app server; group messages go to the IM
			// service alone.
			if (SelType == "C2C")
			{
				WebAPI.CallPostWebAPI("AddMsg", "POST", jsonNewMsg);
			}

		}

	}
}
