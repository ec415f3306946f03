/*
 * Shows the signed-in user's pets in a list and lets the user edit a pet, delete one or make one
 * the active pet, keeping that choice in Preferences and AppGlobalState. LoadPetList is the one
 * path that fetches the list from the web API, builds PetModel rows and switches between the empty
 * placeholder and the list view, and every handler that changes data ends by calling it again. The
 * constructor subscribes to MessagingCenter messages from SettingPetInfo and AddPet, so changes
 * made on those pushed pages refresh this list. Both back paths unsubscribe those same three
 * messages before popping the modal page. The pet to edit reaches SettingPetInfo through the
 * "PetID" preference, which is set before that page is pushed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using Xamarin.Essentials;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using ObroTia.Global;
using ObroTia.Utils;
using ObroTia.Models;


namespace ObroTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PetList : ContentPage
    {
        /// <summary>
        /// Each successful load replaces this with a new collection instead of clearing it. It
        /// stays null until the first non-empty response, and an "[]" response keeps the previous
        /// collection.
        /// </summary>
        public ObservableCollection<PetModel> PetModelList { get; set; }
        public PetList()
        {
            // InitializeComponent must run first, because LoadPetList sets the visibility of
            // NoPets and lvPetList, which come from the XAML.
            InitializeComponent();

            // 加载宠物列表
            LoadPetList();

            // 通过Message Center，订阅相应的消息
            MessagingCenter.Subscribe<SettingPetInfo>(this, "PetHeadPicChanged", (sender) =>
            {
                LoadPetList();
            });

            // AddPet is pushed from btnAddPet_Clicked, and its "PetAdded" message brings the new
            // pet into the list.
            MessagingCenter.Subscribe<AddPet>(this, "PetAdded", (sender) =>
            {
                // 如果收到添加新宠物的消息，就重新加载宠物列表
                LoadPetList();
            });

            // Any exception thrown while reloading after a device change is swallowed here, so it
            // does not propagate out of the message callback.
            MessagingCenter.Subscribe<SettingPetInfo>(this, "DeviceChanged", (sender) =>
            {
                try
                {
                    LoadPetList();
                }
                catch
                {

                }
            });
        }

        /// <summary>
        /// No reload happens here. The list refreshes only through the constructor, the messages
        /// and the handlers below.
        /// </summary>
        protected override void OnAppearing()
        {
            //调用基类方法
            base.OnAppearing();
        }
        public void LoadPetList()
        {
            // When no user is stored, the UserID falls back to an empty string and is still sent
            // in the query.
            string UserID = Preferences.Get("UserID", "");

            string responseStr;
            try
            {
                responseStr = WebAPI.CallGetWebAPI_String("GetPetListByUserID", "?UserID=" + UserID, "GET");
            }
            catch
            {
                // 网络异常时保留当前列表
                return;
            }

            // Only the exact text "[]" counts as an empty list; any other response is parsed as a
            // JSON array below, and one that is not an array leaves the list as it is.
            if (responseStr == "[]")
            {
                NoPets.IsVisible = true;
                lvPetList.IsVisible = false;
                return;
            }
            else
            {
                NoPets.IsVisible = false;
                lvPetList.IsVisible = true;
            }

            // A response holding a JSON object or scalar is not a JArray, so ja is null and the
            // method returns. By then the list view has already been made visible.
            JArray ja = JsonConvert.DeserializeObject(responseStr) as JArray;
            if (ja == null)
            {
                return;
            }
            this.PetModelList = new ObservableCollection<PetModel>();

            for (int i = 0; i < ja.Count; i++)
            {
                // Every element must carry each field read here, or the indexer returns null and
                // ToString throws. Active and NotActive are always opposites. For example, a row
                // whose PetID equals the stored "CurrPetID" gets Active true and NotActive false.
                // The avatar address joins a fixed upload path, the PetID folder and the AvatarUrl
                // value with ".jpg" appended.
                PetModel pet = new PetModel()
                {
                    ID = ja[i]["ID"].ToString(),
                    PetID = ja[i]["PetID"].ToString(),
                    PetName = ja[i]["PetName"].ToString(),
                    AvatarUrl = "http://pet-server.example/upload/pet/" + ja[i]["PetID"].ToString() + "/" + ja[i]["AvatarUrl"].ToString() + ".jpg",
                    Active = ja[i]["PetID"].ToString() == Preferences.Get("CurrPetID", ""),
                    NotActive = ja[i]["PetID"].ToString() != Preferences.Get("CurrPetID", ""),
                    HaveDevice = !String.IsNullOrWhiteSpace(ja[i]["DeviceIMEI"].ToString()),
                };

                PetModelList.Add(pet);
            }

            // Assigning the new collection replaces everything the list view showed before.
            lvPetList.ItemsSource = PetModelList;
        }
        /// <summary>
        /// The three message and sender pairs removed here match those registered in the
        /// constructor, so the closed page no longer reloads.
        /// </summary>
        async void BtnNavBack_Clicked(object sender, EventArgs e)
        {
            MessagingCenter.Unsubscribe<SettingPetInfo>(this, "PetHeadPicChanged");
            MessagingCenter.Unsubscribe<AddPet>(this, "PetAdded");
            MessagingCenter.Unsubscribe<SettingPetInfo>(this, "DeviceChanged");
            await Navigation.PopModalAsync();
        }

        protected override bool OnBackButtonPressed()
        {
            // The back key closes the page as the back button does, releasing its subscriptions first.
            BtnNavBack_Clicked(this, EventArgs.Empty);
            // Returning true marks the press as handled, so the default navigation does not pop
            // the page a second time.
            return true;
        }

        async void btnAddPet_Clicked(object sender, EventArgs e)
        {
            // No reload happens here, because the new pet arrives through the "PetAdded" message.
            await Navigation.PushModalAsync(new AddPet());
        }

        private void LvPetList_ItemAppearing(object sender, ItemVisibilityEventArgs e)
        {

        }

        /// <summary>
        /// The menu item's CommandParameter carries the pet's record ID (the ID field, not PetID),
        /// which DeletePet takes as "?ID=". The delete call's result is not checked, and the list
        /// reloads either way.
        /// </summary>
        void MiDel_Clicked(object sender, System.EventArgs e)
        {
            string strPetID = (sender as MenuItem).CommandParameter as string;

            string WebAPIParameters = "";

            //调用接口发送数据
            WebAPIParameters = "?ID=" + strPetID;
            WebAPI.CallDeleteWebAPI("DeletePet", WebAPIParameters, "Delete");

            // The active pet and device state is cleared only when the deleted pet (its record ID
            // is the parameter) is the active one.
            if (PetModelList != null && PetModelList.Any(p => p.ID == strPetID && p.PetID == Preferences.Get("CurrPetID", "")))
            {
                Preferences.Remove("CurrPetID");
                AppGlobalState.CurrPetGUID = Guid.Empty;

                Preferences.Remove("CurrDeviceGUID");
                AppGlobalState.CurrDeviceGUID = Guid.Empty;

                Preferences.Remove("CurrDeviceIMEI");
                AppGlobalState.CurrDeviceIMEI = string.Empty;

                AppGlobalState.CurrDevice = null;
            }

            LoadPetList();
        }

        /// <summary>
        /// The selected PetID goes into the "PetID" preference before SettingPetInfo is constructed
        /// and pushed.
        /// </summary>
        async void MiEdit_Clicked(object sender, System.EventArgs e)
        {
            string strPetID = (sender as MenuItem).CommandParameter as string;

            Preferences.Set("PetID", strPetID);

            await Navigation.PushModalAsync(new SettingPetInfo());
        }

        /// <summary>
        /// Deletes the same way as MiDel_Clicked, but reads the ID from a Button. The active-pet
        /// check uses the list as last loaded, before the reload.
        /// </summary>
        private void BtnDelPet_Clicked(object sender, EventArgs e)
        {
            string strPetID = (sender as Button).CommandParameter as string;

            string WebAPIParameters = "";

            //调用接口发送数据
            WebAPIParameters = "?ID=" + strPetID;
            WebAPI.CallDeleteWebAPI("DeletePet", WebAPIParameters, "Delete");

            if (PetModelList != null && PetModelList.Any(p => p.ID == strPetID && p.PetID == Preferences.Get("CurrPetID", "")))
            {
                Preferences.Remove("CurrPetID");
                AppGlobalState.CurrPetGUID = Guid.Empty;

                Preferences.Remove("CurrDeviceGUID");
                AppGlobalState.CurrDeviceGUID = Guid.Empty;

                Preferences.Remove("CurrDeviceIMEI");
                AppGlobalState.CurrDeviceIMEI = string.Empty;

                AppGlobalState.CurrDevice = null;
            }

            LoadPetList();
        }

        /// <summary>
        /// Same as MiEdit_Clicked, with the PetID taken from a Button.
        /// </summary>
        private async void BtnEditPet_Clicked(object sender, EventArgs e)
        {
            string strPetID = (sender as Button).CommandParameter as string;

            Preferences.Set("PetID", strPetID);

            await Navigation.PushModalAsync(new SettingPetInfo());
        }

        async void LvPetList_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            PetModel p = e.Item as PetModel;

            Preferences.Set("PetID", p.PetID);

            await Navigation.PushModalAsync(new SettingPetInfo());
        }

        /// <summary>
        /// The CommandParameter is a PetID, which is stored as "CurrPetID" and parsed into
        /// CurrPetGUID. Guid.Parse throws if it is not a GUID, before any web call is made. The
        /// steps then run in this order: fetch the pet, disconnect the old device, record the new
        /// device, reload, and notify with "ChangeActivePet".
        /// </summary>
        private async void BtnSetPetActive_Clicked(object sender, EventArgs e)
        {
            Button bt = (Button)sender;

            Preferences.Set("CurrPetID", bt.CommandParameter.ToString());

            AppGlobalState.CurrPetGUID = Guid.Parse(bt.CommandParameter.ToString());


            JObject objPet = null;
            try
            {
                // The query uses CurrPetGUID.ToString(), so the ID is sent in the standard
                // hyphenated lowercase form rather than as the raw parameter text.
                objPet = WebAPI.CallGetWebAPI("GetPet", "?PetID=" + AppGlobalState.CurrPetGUID.ToString(), "GET");
            }
            catch
            {

            }

            // 如果旧的设备已连接，则先断开旧的设备连接
            try
            {
                if (AppGlobalState.CurrDevice != null && AppGlobalState.DeviceConected)
                {
                    await BleUtils.DisconnectPegDogDevice(AppGlobalState.CurrDevice);
                }
                // The flag is cleared even when no device was connected. If DisconnectPegDogDevice
                // throws, this line is skipped and the flag keeps its old value.
                AppGlobalState.DeviceConected = false;
            }
            catch
            {

            }

            // A pet that GetPet did not return, or one with no DeviceIMEI, takes the else branch
            // and keeps no device; Guid.Parse throws if a bound pet's DeviceSN is not a GUID.
            if (!String.IsNullOrEmpty((String)objPet?["DeviceIMEI"]))
            {
                // DeviceSN feeds CurrDeviceGUID and DeviceIMEI feeds CurrDeviceIMEI. Each value is
                // written to both the preference and AppGlobalState, so the two stay in agreement.
                Preferences.Set("CurrDeviceGUID", ((String)objPet["DeviceSN"]));
                AppGlobalState.CurrDeviceGUID = Guid.Parse((String)objPet["DeviceSN"]);

                Preferences.Set("CurrDeviceIMEI", ((String)objPet["DeviceIMEI"]));
                AppGlobalState.CurrDeviceIMEI = (String)objPet["DeviceIMEI"];
            }
            else
            {
                Preferences.Remove("CurrDeviceGUID");
                AppGlobalState.CurrDeviceGUID = Guid.Empty;

                Preferences.Remove("CurrDeviceIMEI");
                AppGlobalState.CurrDeviceIMEI = string.Empty;

                AppGlobalState.CurrDevice = null;
            }


            //重新加载数据
            this.LoadPetList();

            //刷新首页
            Xamarin.Forms.MessagingCenter.Send(this, "ChangeActivePet");
        }

        /// <summary>
        /// The CommandParameter is a PetID. GetPet turns it into the record ID that DeletePet needs
        /// and the name used in the sheet title. If GetPet fails, the method returns without
        /// showing the sheet.
        /// </summary>
        private async void btnMenu_Clicked(object sender, EventArgs e)
        {
            Button bt = (Button)sender;
            //获取宠物信息
            string strPetID = bt.CommandParameter.ToString();

            //调用接口发送数据
            string WebAPIParameters = "?PetID=" + strPetID;
            JObject objPet = null;
            try
            {
                objPet = WebAPI.CallGetWebAPI("GetPet", WebAPIParameters, "GET");
            }
            catch
            {

            }

            if (objPet == null)
            {
                return;
            }


            string strID = objPet["ID"].ToString();
            string strPetName = objPet["PetName"].ToString();

            // DisplayActionSheet returns the text of the chosen button, or the cancel text or null
            // when dismissed. Each branch below compares against the exact labels passed here, so
            // changing a label means changing its comparison too.
            string action = await DisplayActionSheet("宠物：" + strPetName, "取消", null, "修改该宠物信息", "删除该宠物");

            if (action == "修改该宠物信息")
            {
                Preferences.Set("PetID", strPetID);

                await Navigation.PushModalAsync(new SettingPetInfo());
            }

            if (action == "删除该宠物")
            {
                //调用接口发送数据
                WebAPIParameters = "?ID=" + strID;
                // objPet is reused to hold the delete result, which is not read afterwards.
                objPet = WebAPI.CallDeleteWebAPI("DeletePet", WebAPIParameters, "Delete");

                // Unlike the other delete handlers, this compares the preference with the PetID
                // directly and does not depend on PetModelList.
                if (Preferences.Get("CurrPetID", "") == strPetID)
                {
                    Preferences.Remove("CurrPetID");
                    AppGlobalState.CurrPetGUID = Guid.Empty;

                    Preferences.Remove("CurrDeviceGUID");
                    AppGlobalState.CurrDeviceGUID = Guid.Empty;

                    Preferences.Remove("CurrDeviceIMEI");
                    AppGlobalState.CurrDeviceIMEI = string.Empty;

                    AppGlobalState.CurrDevice = null;
                }

                LoadPetList();
            }


        }


    }
}
