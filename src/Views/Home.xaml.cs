/*
 * Runs a pet app's home page. It looks up the signed-in user's pets through the web API, shows one
 * pet's avatar, name and collar controls, fills an encyclopedia list and up to eight goods slots,
 * and switches the collar's mode over Bluetooth LE. The same pet-loading sequence runs from a
 * one-shot startup timer and from MessagingCenter messages for login and for reloading the active
 * pet; each writes the chosen pet ID to Preferences and to the shared AppGlobalState. A mode
 * change reconnects when needed, sends the command and then saves the mode, so the constructor can
 * show it on the next start. Timer callbacks run off the UI thread, so the delayed load moves to
 * the main thread before it touches any control.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace ObroTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Home : ContentPage
    {
        /// <summary>
        /// Holds the GetPet response for the shown pet. DeviceOperationButton(true) reads DeviceSN
        /// and DeviceIMEI from it, so every path that calls it with true assigns this field first.
        /// </summary>
        JObject petJObject;
        int G_TryBatteryCount;
        int G_TryHomeCount;
        int G_TryWalkCount;
        int G_TryTrackCount;
        string G_LastState = "disconnect";

        public Home()
        {
            InitializeComponent();

            // A dropped Bluetooth link goes to BleAdapter_DeviceConnectionLost, which clears
            // DeviceConected and stops this page's battery and mode timers.
            ObroTia.Global.AppGlobalState.BleAdapter.DeviceConnectionLost += BleAdapter_DeviceConnectionLost;

            // Reads the last mode SwitchDeviceStatus saved. When nothing has been stored yet, the
            // page starts as "home".
            string DevStatus = Xamarin.Essentials.Preferences.Get("CurrDeviceStatus", "home");
            ShowDeviceStatus(DevStatus);

            // Runs after a login: it reloads both lists, then picks and shows a pet, and finally
            // re-sends the current collar mode.
            MessagingCenter.Subscribe<UserLogin>(this, "UserLogin", (sender) =>
            {
                this.LoadPetEncycList();
                this.LoadGoodsList();
                string userID = Xamarin.Essentials.Preferences.Get("UserID", "");
                string RetVal = ObroTia.Utils.WebAPI.CallGetWebAPI_String("GetPetListByUserID", "?UserID=" + userID, "GET");
                // The response is compared as raw text, so only the exact string "[]" counts as
                // having no pets. An empty array written any other way, such as with spaces, has
                // Count 0 and falls through to the branch that uses the stored pet choice.
                if (RetVal == "[]")
                {
                    gdAddPet.IsVisible = true;
                    gdPet.IsVisible = false;
                }
                else
                {
                    // The cast assumes the response is a JSON array. An object response throws
                    // here.
                    JArray retValueList = (JArray)JsonConvert.DeserializeObject(RetVal);
                    // With exactly one pet there is nothing to choose, so that pet becomes the
                    // current one. It is also saved as CurrPetID, which later multi-pet loads read
                    // back.
                    if (retValueList.Count == 1)
                    {
                        Xamarin.Essentials.Preferences.Set("CurrPetID", retValueList[0]["PetID"].ToString());
                        // new Guid throws if PetID is not GUID text, and then the rest of the
                        // handler is skipped.
                        ObroTia.Global.AppGlobalState.CurrPetGUID = new Guid(retValueList[0]["PetID"].ToString());
                        petJObject = ObroTia.Utils.WebAPI.CallGetWebAPI("GetPet", "?PetID=" + Global.AppGlobalState.CurrPetGUID.ToString(), "GET");
                        imgPetHead.Source = "http://pet.example/upload/pet/" + petJObject["PetID"].ToString() + "/" + petJObject["AvatarUrl"].ToString() + ".jpg";

                        lblPetName.Text = petJObject["PetName"].ToString();
                        // An empty IMEI means no collar is bound. The device buttons are then
                        // hidden instead of pointed at a collar.
                        if (String.IsNullOrEmpty(petJObject["DeviceIMEI"].ToString()))
                        {
                            this.DeviceOperationButton(false);
                        }
                        else
                        {
                            this.DeviceOperationButton(true);
                        }
                        gdPet.IsVisible = true;
                        gdAddPet.IsVisible = false;
                    }
                    else
                    {
                        // With several pets, the page cannot pick one itself and reuses the pet
                        // chosen earlier and saved under CurrPetID.
                        string newPetGUID = Xamarin.Essentials.Preferences.Get("CurrPetID", "");
                        if (!string.IsNullOrEmpty(newPetGUID))
                        {
                            ObroTia.Global.AppGlobalState.CurrPetGUID = new Guid(newPetGUID);
                            petJObject = ObroTia.Utils.WebAPI.CallGetWebAPI("GetPet", "?PetID=" + Global.AppGlobalState.CurrPetGUID.ToString(), "GET");
                            imgPetHead.Source = "http://pet.example/upload/pet/" + petJObject["PetID"].ToString() + "/" + petJObject["AvatarUrl"].ToString() + ".jpg";

                            lblPetName.Text = petJObject["PetName"].ToString();
                            if (String.IsNullOrEmpty(petJObject["DeviceIMEI"].ToString()))
                            {
                                this.DeviceOperationButton(false);
                            }
                            else
                            {
                                this.DeviceOperationButton(true);
                            }
                            gdPet.IsVisible = true;
                            gdAddPet.IsVisible = false;
                        }
                        else
                        {
                            // Several pets but no saved choice: the page shows the add-pet panel
                            // even though pets exist.
                            gdPet.IsVisible = false;
                            gdAddPet.IsVisible = true;
                        }
                    }
                }
                // Re-sends the mode held in AppGlobalState, reconnecting first if needed. A
                // "disconnect" value makes this call do nothing.
                this.SwitchDeviceStatus(Global.AppGlobalState.CurrDeviceStatus);
            });

            // Shows the pet just created, using NewPetInfo from AppGlobalState instead of another
            // web call.
            MessagingCenter.Subscribe<AddPet>(this, "PetAdded", (sender) =>
            {
                // Without an avatar name, the image source is left as it was rather than pointed
                // at a path that is missing a file name.
                if (!String.IsNullOrEmpty(ObroTia.Global.AppGlobalState.NewPetInfo.AvatarUrl))
                {
                    imgPetHead.Source = "http://pet.example/upload/pet/" + ObroTia.Global.AppGlobalState.NewPetInfo.PetID.ToString() + "/" + ObroTia.Global.AppGlobalState.NewPetInfo.AvatarUrl + ".jpg";
                }
                lblPetName.Text = ObroTia.Global.AppGlobalState.NewPetInfo.PetName;
                gdAddPet.IsVisible = false;
                gdPet.IsVisible = true;
                // Passing false keeps DeviceOperationButton from reading petJObject, which may
                // still hold an older pet or nothing at all.
                this.DeviceOperationButton(false);
            });

            // Uses the same pet-selection steps as the UserLogin handler. It does not reload the
            // lists or re-send the collar mode.
            MessagingCenter.Subscribe<MainPage>(this, "LoadActivePet", (sender) =>
            {
                string userID = Xamarin.Essentials.Preferences.Get("UserID", "");
                string RetVal = ObroTia.Utils.WebAPI.CallGetWebAPI_String("GetPetListByUserID", "?UserID=" + userID, "GET");
                if (RetVal == "[]")
                {
                    gdAddPet.IsVisible = true;
                    gdPet.IsVisible = false;
                }
                else
                {
                    JArray retValueList = (JArray)JsonConvert.DeserializeObject(RetVal);
                    if (retValueList.Count == 1)
                    {
                        Xamarin.Essentials.Preferences.Set("CurrPetID", retValueList[0]["PetID"].ToString());
                        ObroTia.Global.AppGlobalState.CurrPetGUID = new Guid(retValueList[0]["PetID"].ToString());
                        petJObject = ObroTia.Utils.WebAPI.CallGetWebAPI("GetPet", "?PetID=" + Global.AppGlobalState.CurrPetGUID.ToString(), "GET");
                        imgPetHead.Source = "http://pet.example/upload/pet/" + petJObject["PetID"].ToString() + "/" + petJObject["AvatarUrl"].ToString() + ".jpg";

                        lblPetName.Text = petJObject["PetName"].ToString();
                        if (String.IsNullOrEmpty(petJObject["DeviceIMEI"].ToString()))
                        {
                            this.DeviceOperationButton(false);
                        }
                        else
                        {
                            this.DeviceOperationButton(true);
                        }
                        gdPet.IsVisible = true;
                        gdAddPet.IsVisible = false;
                    }
                    else
                    {
                        string newPetGUID = Xamarin.Essentials.Preferences.Get("CurrPetID", "");
                        if (!string.IsNullOrEmpty(newPetGUID))
                        {
                            ObroTia.Global.AppGlobalState.CurrPetGUID = new Guid(newPetGUID);
                            petJObject = ObroTia.Utils.WebAPI.CallGetWebAPI("GetPet", "?PetID=" + Global.AppGlobalState.CurrPetGUID.ToString(), "GET");
                            imgPetHead.Source = "http://pet.example/upload/pet/" + petJObject["PetID"].ToString() + "/" + petJObject["AvatarUrl"].ToString() + ".jpg";

                            lblPetName.Text = petJObject["PetName"].ToString();
                            if (String.IsNullOrEmpty(petJObject["DeviceIMEI"].ToString()))
                            {
                                this.DeviceOperationButton(false);
                            }
                            else
                            {
                                this.DeviceOperationButton(true);
                            }
                            gdPet.IsVisible = true;
                            gdAddPet.IsVisible = false;
                        }
                        else
                        {
                            gdPet.IsVisible = false;
                            gdAddPet.IsVisible = true;
                        }
                    }
                }
                string DevStatus = Xamarin.Essentials.Preferences.Get("CurrDeviceStatus", "home");
            });

            MessagingCenter.Subscribe<PetList>(this, "ChangeActivePet", (sender) =>
            {
                // Clears the battery reading so a value from the previously active pet is not left
                // on screen.
                lblBattery.Text = string.Empty;
            });

            // The shared delay timer is stopped and disabled before its handler is attached, then
            // re-enabled. With AutoReset false it fires once, and its handler stops it again.
            ObroTia.Global.AppGlobalState.pTimerForLoadHomeInfoDelay.Stop();
            ObroTia.Global.AppGlobalState.pTimerForLoadHomeInfoDelay.Enabled = false;

            ObroTia.Global.AppGlobalState.pTimerForLoadHomeInfoDelay.AutoReset = false;
            ObroTia.Global.AppGlobalState.pTimerForLoadHomeInfoDelay.Elapsed += DetectingLoadHomeInfoDelay;
            ObroTia.Global.AppGlobalState.pTimerForLoadHomeInfoDelay.Enabled = true;

            // The encyclopedia list stays hidden behind its loading label until LoadPetEncycList
            // binds it.
            lblGoodsLoading.IsVisible = false;
            lblPetEncycLoading.IsVisible = true;
            lvPetEncycList.IsVisible = false;

            // The battery timer is set up stopped and repeating. It is started only at the end of
            // DetectingLoadHomeInfoDelay and stopped on a lost connection.
            tmrBattery.Stop();
            tmrBattery.AutoReset = true;
            tmrBattery.Enabled = false;
            tmrBattery.Interval = 300;
            tmrBattery.Elapsed += DetectingBattery;
            tmrBattery.Enabled = false;

            // The device-status timer is the only repeating timer running from construction.
            // Connection loss does not stop it.
            ObroTia.Global.AppGlobalState.pTimerDeviceStatus.Interval = 500;
            ObroTia.Global.AppGlobalState.pTimerDeviceStatus.Elapsed += DetectingDeviceStatus;
            ObroTia.Global.AppGlobalState.pTimerDeviceStatus.AutoReset = true;
            ObroTia.Global.AppGlobalState.pTimerDeviceStatus.Enabled = true;

            // The three switch timers are created disabled. The handler for a lost connection
            // disables them again.
            tmrSwitchHome.Interval = 500;
            tmrSwitchHome.Elapsed += DetectingSwitchHome;
            tmrSwitchHome.AutoReset = true;
            tmrSwitchHome.Enabled = false;

            tmrSwitchWalk.Interval = 500;
            tmrSwitchWalk.Elapsed += DetectingSwitchWalk;
            tmrSwitchWalk.AutoReset = true;
            tmrSwitchWalk.Enabled = false;

            tmrSwitchTrack.Interval = 500;
            tmrSwitchTrack.Elapsed += DetectingSwitchTrack;
            tmrSwitchTrack.AutoReset = true;
            tmrSwitchTrack.Enabled = false;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
        }

        /// <summary>
        /// Marks the collar as disconnected and stops the battery timer and the three switch
        /// timers. Each timer is both stopped and disabled.
        /// </summary>
        private void BleAdapter_DeviceConnectionLost(object sender, Plugin.BLE.Abstractions.EventArgs.DeviceErrorEventArgs e)
        {
            Global.AppGlobalState.DeviceConected = false;

            tmrBattery.Stop();
            tmrBattery.Enabled = false;

            tmrSwitchHome.Stop();
            tmrSwitchHome.Enabled = false;

            tmrSwitchWalk.Stop();
            tmrSwitchWalk.Enabled = false;

            tmrSwitchTrack.Stop();
            tmrSwitchTrack.Enabled = false;
        }

        async void btnAddPet_Clicked(System.Object sender, System.EventArgs e)
        {
            await Navigation.PushModalAsync(new AddPet());
        }

        async void BtnTestDevice_Clicked(System.Object sender, System.EventArgs e)
        {
            await Navigation.PushModalAsync(new AddDevice());
        }

        /// <summary>
        /// With true, it shows every collar control and copies the collar's serial and IMEI from
        /// petJObject into Preferences and AppGlobalState. With false, it hides the controls and
        /// shows a fixed message in lblConnected.
        /// </summary>
        private void DeviceOperationButton(bool HaveDevice)
        {
            if (HaveDevice)
            {
                btnConnect.IsVisible = true;
                btnTrack.IsVisible = true;
                btnHomeStatus.IsVisible = true;
                btnWalkStatus.IsVisible = true;
                btnTrackStatus.IsVisible = true;

                lblConnected.Text = string.Empty;
                lblConnected.IsVisible = true;
                btnBattery.IsVisible = true;
                lblBattery.IsVisible = true;
                // The battery and mode buttons talk to the collar stored here, as PetList's 设为活跃 stores it.
                Xamarin.Essentials.Preferences.Set("CurrDeviceGUID", petJObject["DeviceSN"].ToString());
                // Guid.Parse throws if DeviceSN is empty or not GUID text. That can happen when
                // the IMEI is set but the serial is not, because only the IMEI is checked before
                // this call.
                Global.AppGlobalState.CurrDeviceGUID = Guid.Parse(petJObject["DeviceSN"].ToString());
                Xamarin.Essentials.Preferences.Set("CurrDeviceIMEI", petJObject["DeviceIMEI"].ToString());
                Global.AppGlobalState.CurrDeviceIMEI = petJObject["DeviceIMEI"].ToString();
            }
            else
            {
                // This branch does not clear the saved device serial or IMEI, so the values from
                // an earlier pet stay in Preferences and AppGlobalState.
                btnConnect.IsVisible = false;
                btnTrack.IsVisible = false;
                btnHomeStatus.IsVisible = false;
                btnWalkStatus.IsVisible = false;
                btnTrackStatus.IsVisible = false;

                lblConnected.Text = "未绑定设备";
                lblConnected.IsVisible = true;
                btnBattery.IsVisible = false;
                lblBattery.IsVisible = false;
            }
        }

        /// <summary>
        /// Changes only whether four device buttons accept taps. Visibility and btnTrack are left
        /// alone, unlike in DeviceOperationButton.
        /// </summary>
        private void DeviceButtonStatus(bool IsEnabled)
        {
            btnConnect.IsEnabled = IsEnabled;
            btnHomeStatus.IsEnabled = IsEnabled;
            btnWalkStatus.IsEnabled = IsEnabled;
            btnTrackStatus.IsEnabled = IsEnabled;
        }

        /// <summary>
        /// Sends one of three collar modes. Because it is async void, callers regain control at the
        /// first await and cannot observe failures. Each failure is caught here and only sets
        /// DeviceConected to false. Any status other than the three modes, "disconnect" included,
        /// changes nothing.
        /// </summary>
        async private void SwitchDeviceStatus(string Status)
        {
            switch (Status)
            {
                case "disconnect":
                    return;
                case "home":
                    try
                    {
                        // The collar is connected when no device object exists yet, or when its
                        // state is neither Connected nor Limited. Otherwise the existing link is
                        // reused.
                        if (Global.AppGlobalState.CurrDevice == null)
                        {
                            await ObroTia.Utils.BleUtils.ConnectPegDogDevice(Global.AppGlobalState.CurrDeviceGUID);
                            Global.AppGlobalState.DeviceConected = true;
                        }
                        if (Global.AppGlobalState.CurrDevice.State != Plugin.BLE.Abstractions.DeviceState.Connected && Global.AppGlobalState.CurrDevice.State != Plugin.BLE.Abstractions.DeviceState.Limited)
                        {
                            await ObroTia.Utils.BleUtils.ConnectPegDogDevice(Global.AppGlobalState.CurrDeviceGUID);
                            Global.AppGlobalState.DeviceConected = true;
                        }
                        // The mode is recorded in memory and Preferences only after the command
                        // returns. If the call throws, the previous mode stays as it was.
                        await ObroTia.Utils.BleUtils.SetDeviceStatusHomeLightOff();
                        Global.AppGlobalState.CurrDeviceStatus = "home";
                        Xamarin.Essentials.Preferences.Set("CurrDeviceStatus", "home");
                    }
                    catch
                    {
                        // Any failure, whether connecting or sending, is swallowed here. The only
                        // trace is DeviceConected set to false.
                        Global.AppGlobalState.DeviceConected = false;
                    }
                    break;
                // Same steps as "home" but with the walk command. The saved mode becomes "walk".
                case "walk":
                    try
                    {
                        if (Global.AppGlobalState.CurrDevice == null)
                        {
                            await ObroTia.Utils.BleUtils.ConnectPegDogDevice(Global.AppGlobalState.CurrDeviceGUID);
                            Global.AppGlobalState.DeviceConected = true;
                        }
                        if (Global.AppGlobalState.CurrDevice.State != Plugin.BLE.Abstractions.DeviceState.Connected && Global.AppGlobalState.CurrDevice.State != Plugin.BLE.Abstractions.DeviceState.Limited)
                        {
                            await ObroTia.Utils.BleUtils.ConnectPegDogDevice(Global.AppGlobalState.CurrDeviceGUID);
                            Global.AppGlobalState.DeviceConected = true;
                        }
                        await ObroTia.Utils.BleUtils.SetDeviceStatusWalkLightOn();
                        Global.AppGlobalState.CurrDeviceStatus = "walk";
                        Xamarin.Essentials.Preferences.Set("CurrDeviceStatus", "walk");
                    }
                    catch
                    {
                        Global.AppGlobalState.DeviceConected = false;
                    }
                    break;
                // Same steps as "home" but with the track command. The saved mode becomes "track".
                case "track":
                    try
                    {
                        if (Global.AppGlobalState.CurrDevice == null)
                        {
                            await ObroTia.Utils.BleUtils.ConnectPegDogDevice(Global.AppGlobalState.CurrDeviceGUID);
                            Global.AppGlobalState.DeviceConected = true;
                        }
                        if (Global.AppGlobalState.CurrDevice.State != Plugin.BLE.Abstractions.DeviceState.Connected && Global.AppGlobalState.CurrDevice.State != Plugin.BLE.Abstractions.DeviceState.Limited)
                        {
                            await ObroTia.Utils.BleUtils.ConnectPegDogDevice(Global.AppGlobalState.CurrDeviceGUID);
                            Global.AppGlobalState.DeviceConected = true;
                        }
                        await ObroTia.Utils.BleUtils.SetDeviceStatusTrackLightOn();
                        Global.AppGlobalState.CurrDeviceStatus = "track";
                        Xamarin.Essentials.Preferences.Set("CurrDeviceStatus", "track");
                    }
                    catch
                    {
                        Global.AppGlobalState.DeviceConected = false;
                    }
                    break;
            }
        }

        /// <summary>
        /// The shared counter allows only one NoNetwork modal. It is raised before the push, so a
        /// second call made while the first is still awaiting pushes nothing.
        /// </summary>
        async Task OpenPageNoNetwork()
        {
            if (ObroTia.Global.AppGlobalState.NoNetworkPageOpenNum < 1)
            {
                ObroTia.Global.AppGlobalState.NoNetworkPageOpenNum += 1;
                await Navigation.PushModalAsync(new NoNetwork());
            }
        }

        /// <summary>
        /// Binds the list directly to the shared collection and then swaps the loading label for
        /// the list.
        /// </summary>
        public void LoadPetEncycList()
        {
            lvPetEncycList.ItemsSource = ObroTia.Global.AppGlobalState.PetEncycModelList;
            lvPetEncycList.IsVisible = true;

            lblPetEncycLoading.IsVisible = false;
        }

        /// <summary>
        /// Fills up to eight fixed slots in order. For example, with three goods, Goods1 to Goods3
        /// are shown and bound to items 0 to 2, while Goods4 to Goods8 keep whatever visibility
        /// they already had. Items past the eighth are not shown.
        /// </summary>
        public void LoadGoodsList()
        {
            if (ObroTia.Global.AppGlobalState.GoodsModelList.Count > 0)
            {
                Goods1.IsVisible = true;
                Goods1.BindingContext = ObroTia.Global.AppGlobalState.GoodsModelList[0];
            }

            if (ObroTia.Global.AppGlobalState.GoodsModelList.Count > 1)
            {
                Goods2.IsVisible = true;
                Goods2.BindingContext = ObroTia.Global.AppGlobalState.GoodsModelList[1];
            }

            if (ObroTia.Global.AppGlobalState.GoodsModelList.Count > 2)
            {
                Goods3.IsVisible = true;
                Goods3.BindingContext = ObroTia.Global.AppGlobalState.GoodsModelList[2];
            }

            if (ObroTia.Global.AppGlobalState.GoodsModelList.Count > 3)
            {
                Goods4.IsVisible = true;
                Goods4.BindingContext = ObroTia.Global.AppGlobalState.GoodsModelList[3];
            }

            if (ObroTia.Global.AppGlobalState.GoodsModelList.Count > 4)
            {
                Goods5.IsVisible = true;
                Goods5.BindingContext = ObroTia.Global.AppGlobalState.GoodsModelList[4];
            }

            if (ObroTia.Global.AppGlobalState.GoodsModelList.Count > 5)
            {
                Goods6.IsVisible = true;
                Goods6.BindingContext = ObroTia.Global.AppGlobalState.GoodsModelList[5];
            }

            if (ObroTia.Global.AppGlobalState.GoodsModelList.Count > 6)
            {
                Goods7.IsVisible = true;
                Goods7.BindingContext = ObroTia.Global.AppGlobalState.GoodsModelList[6];
            }

            if (ObroTia.Global.AppGlobalState.GoodsModelList.Count > 7)
            {
                Goods8.IsVisible = true;
                Goods8.BindingContext = ObroTia.Global.AppGlobalState.GoodsModelList[7];
            }

            // The loading label is hidden even when the list is empty.
            lblGoodsLoading.IsVisible = false;
        }

        /// <summary>
        /// Runs once on a timer thread after the page is built. It stops its timer again, queues
        /// the first load of the page onto the UI thread and then starts the battery timer.
        /// </summary>
        private void DetectingLoadHomeInfoDelay(object sender, System.Timers.ElapsedEventArgs e)
        {
            ObroTia.Global.AppGlobalState.pTimerForLoadHomeInfoDelay.Stop();
            ObroTia.Global.AppGlobalState.pTimerForLoadHomeInfoDelay.Enabled = false;
            // Controls may only be changed on the main thread, so the loading work is queued
            // there. This method carries on without waiting for it.
            Device.BeginInvokeOnMainThread(async () =>
            {
                this.LoadPetEncycList();
                this.LoadGoodsList();
                // When no one is logged in, the lists are filled but the pet lookup is skipped.
                // The UserLogin message later does the same lookup.
                if (!Xamarin.Essentials.Preferences.Get("UserLogin", false))
                {
                    return;
                }
                string userID = Xamarin.Essentials.Preferences.Get("UserID", "");
                string RetVal = ObroTia.Utils.WebAPI.CallGetWebAPI_String("GetPetListByUserID", "?UserID=" + userID, "GET");
                if (RetVal == "[]")
                {
                    gdAddPet.IsVisible = true;
                    gdPet.IsVisible = false;
                }
                else
                {
                    JArray retValueList = (JArray)JsonConvert.DeserializeObject(RetVal);
                    if (retValueList.Count == 1)
                    {
                        Xamarin.Essentials.Preferences.Set("CurrPetID", retValueList[0]["PetID"].ToString());
                        ObroTia.Global.AppGlobalState.CurrPetGUID = new Guid(retValueList[0]["PetID"].ToString());
                        petJObject = ObroTia.Utils.WebAPI.CallGetWebAPI("GetPet", "?PetID=" + Global.AppGlobalState.CurrPetGUID.ToString(), "GET");
                        imgPetHead.Source = "http://pet.example/upload/pet/" + petJObject["PetID"].ToString() + "/" + petJObject["AvatarUrl"].ToString() + ".jpg";

                        lblPetName.Text = petJObject["PetName"].ToString();
                        if (String.IsNullOrEmpty(petJObject["DeviceIMEI"].ToString()))
                        {
                            this.DeviceOperationButton(false);
                        }
                        else
                        {
                            this.DeviceOperationButton(true);
                        }
                        gdPet.IsVisible = true;
                        gdAddPet.IsVisible = false;
                    }
                    else
                    {
                        string newPetGUID = Xamarin.Essentials.Preferences.Get("CurrPetID", "");
                        if (!string.IsNullOrEmpty(newPetGUID))
                        {
                            ObroTia.Global.AppGlobalState.CurrPetGUID = new Guid(newPetGUID);
                            petJObject = ObroTia.Utils.WebAPI.CallGetWebAPI("GetPet", "?PetID=" + Global.AppGlobalState.CurrPetGUID.ToString(), "GET");
                            imgPetHead.Source = "http://pet.example/upload/pet/" + petJObject["PetID"].ToString() + "/" + petJObject["AvatarUrl"].ToString() + ".jpg";

                            lblPetName.Text = petJObject["PetName"].ToString();
                            if (String.IsNullOrEmpty(petJObject["DeviceIMEI"].ToString()))
                            {
                                this.DeviceOperationButton(false);
                            }
                            else
                            {
                                this.DeviceOperationButton(true);
                            }
                            gdPet.IsVisible = true;
                            gdAddPet.IsVisible = false;
                        }
                        else
                        {
                            gdPet.IsVisible = false;
                            gdAddPet.IsVisible = true;
                        }
                    }
                }
            });

            // This runs right after the UI work is queued, outside the lambda. The battery timer
            // therefore starts whether or not the user is logged in, and possibly before the pet
            // has been shown.
            tmrBattery.Start();
        }
    }
}
