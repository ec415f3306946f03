/*
 * Lets the user bind a BLE pet tracker to the pet whose ID is stored under the "PetID" preference,
 * unbind it, and switch the bound tracker between home, walk and track modes. A bind button scans
 * nearby trackers and lists each one that reports an IMEI. Tapping a listed tracker reads its SIM
 * number in two halves, its version and its MAC address over separate connections, then calls the
 * server to record the pet–device binding. BleUtils holds static results and "New…" flags that
 * each read sets. AppGlobalState and Preferences keep the current device, IMEI and mode so other
 * pages and later sessions see the same binding.
 */
using Newtonsoft.Json.Linq;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ObroTia.Global;
using ObroTia.Models;
using ObroTia.Utils;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObroTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddDevice : ContentPage
    {
        /// <summary>
        /// Rebuilt as a fresh collection on every scan, so a rescan never shows entries from an
        /// earlier one.
        /// </summary>
        public ObservableCollection<PetdogDeviceModel> DeviceModelList { get; set; }

        /// <summary>
        /// Server response for the current pet; its "DeviceIMEI" value decides whether the bind or
        /// the unbind controls are shown.
        /// </summary>
        private JObject petJObject;

        private string G_Gender = "公";

        public AddDevice()
        {
            InitializeComponent();
        
            btnNavBack.Source = ImageSource.FromResource("ObroTia.Images.circleleft.png");

            // The pet's binding state is read once, when the page is built, and not on each
            // appearance.
            LoadPetInfo();
        }

        protected override void OnAppearing()
        {
            var UserLogin = Preferences.Get("UserLogin", false);
        }

        /// <summary>
        /// Does nothing when no PetID is stored, leaving the controls as the XAML declares them.
        /// </summary>
        private void LoadPetInfo()
        {
            var PetID = Preferences.Get("PetID", "");
            if (PetID != "")
            {
                //获得宠物信息
                petJObject = WebAPI.CallGetWebAPI("GetPet", "?PetID=" + PetID, "GET");
                // An empty IMEI from the server means the pet has no tracker bound.
                if (petJObject["DeviceIMEI"].ToString() != "")
                {
                    //如果设备已绑定则隐藏扫描设备，绑定设备，显示解绑设备

                    var IsBleDeviceConnected = AppGlobalState.DeviceConected;

                    // The mode buttons are only useful while a BLE link is up, so the status grid
                    // follows the global connection flag.
                    if (IsBleDeviceConnected == true)
                    {
                        gdDeviceStatus.IsVisible = true;
                    }
                    else
                    {
                        gdDeviceStatus.IsVisible = false;
                    }

                    btnBindDevice.IsVisible = false;
                    lblBindDeviceIMEI.Text = "IMEI号：" + petJObject["DeviceIMEI"].ToString();
                    lblBindDeviceIMEI.IsVisible = true;
                    btnUnbindDevice.IsVisible = true;

                    // Restores the last chosen mode highlight; an empty or unknown value matches
                    // no case, so the buttons keep their default look.
                    SwitchDeviceStatus(Preferences.Get("CurrDeviceStatus", ""));
                }
                else
                {
                    gdDeviceStatus.IsVisible = false;
                    btnBindDevice.IsVisible = true;
                    lblBindDeviceIMEI.IsVisible = false;
                    btnUnbindDevice.IsVisible = false;
                }
            }
        }


        //工具栏返回事件
        private async void ToolbarItem_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }

        private async void BtnNavBack_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }

        //绑定设备
        private async void BtnBindDevice_Clicked(object sender, EventArgs e)
        {
            // The list grid shows a scanning label until every candidate has been probed, and only
            // then shows the list.
            this.gdDeviceList.IsVisible = true;

            this.lblScanning.IsVisible = true;
            this.lvDeviceList.IsVisible = false;

            DeviceModelList = new ObservableCollection<PetdogDeviceModel>();

            try
            {
                // If BLE preparation throws, BLE state is cleared and the scan ends with an empty,
                // hidden list.
                await BleUtils.PrepareBLeForPetDogDevice(1000);
            }
            catch (Exception err)
            {
                await BleUtils.ClearBLE();
                return;
            }

            // Only devices that are not already connected are probed and listed; a connected
            // device is skipped.
            foreach (var device in AppGlobalState.PetDogDeviceList)
            {
                if (device.State != DeviceState.Connected)
                {
                    try
                    {
                        await BleUtils.ConnectPegDogDevice(device);

                        //最多读10次，读不到IMEI的设备不列出
                        int iTryCount = 0;
                        // Runs GetIMEI at most 10 times: after each failed read the counter goes
                        // 1, 2 … 10, and the loop stops once it reaches 10 or NewIMEI turns true.
                        do
                        {
                            await BleUtils.GetIMEI();
                        } while (!BleUtils.NewIMEI == true && ++iTryCount < 10);

                        if (!BleUtils.NewIMEI)
                        {
                            // Sends a device with no IMEI into the catch below, so it is left out
                            // of the list.
                            throw new TimeoutException("设备未返回IMEI");
                        }


                        PetdogDeviceModel petdogDeviceModel = new PetdogDeviceModel()
                        {
                            DeviceID = device.Id.ToString(),
                            DeviceName = device.Name.ToString(),
                            IMEI = BleUtils.CurrIMEI,
                            DeviceTips = "IMEI: " + BleUtils.CurrIMEI,
                            Device = device
                        };
                        DeviceModelList.Add(petdogDeviceModel);


                    }
                    catch (Exception err1)
                    {
                        continue;
                    }
                    try
                    {
                        // Each probed device is released again so the next device in the loop can
                        // be connected; a failed disconnect is ignored.
                        await BleUtils.DisconnectPegDogDevice(device);
                    }
                    catch (Exception err2)
                    {

                    }
                }
            }

            // The list is bound after the loop, so all probed devices appear at once.
            this.lvDeviceList.ItemsSource = DeviceModelList;
            this.lblScanning.IsVisible = false;
            this.lvDeviceList.IsVisible = true;
            try
            {
                // Ends BLE scan preparation; if that throws, BLE state is cleared, but the list
                // stays shown.
                await BleUtils.CancelPrepareBLeForPetDogDevice();
            }
            catch (Exception err)
            {
                await BleUtils.ClearBLE();
                return;
            }

        }


        //关闭设备列表
        private void BtnCloseDeviceList_Clicked(object sender, EventArgs e)
        {
            this.gdDeviceList.IsVisible = false;
        }

        //16进制字符串转hex byte[]
        private static byte[] strToToHexByte(string hexString)
        {
            // Spaces are stripped and each remaining pair of hex digits becomes one byte, e.g. "0A
            // 1B" gives { 0x0A, 0x1B }.
            hexString = hexString.Replace(" ", "");
            if ((hexString.Length % 2) != 0)
            {
                hexString += " ";
            }
            byte[] returnBytes = new byte[hexString.Length / 2];
            for (int i = 0; i < returnBytes.Length; i++)
            {
                returnBytes[i] = Convert.ToByte(hexString.Substring(i * 2, 2), 16);
            }
            return returnBytes;
        }

        //点击每行IMEI号绑定IMEI号
        private async void LvDeviceList_ItemTapped(object sender, ItemTappedEventArgs e)
        {

            // The tapped device becomes the current device in global state and BleUtils before any
            // server check, and stays so even if binding fails.
            PetdogDeviceModel oPetdogDeviceModel = e.Item as PetdogDeviceModel;

            AppGlobalState.CurrDevice = oPetdogDeviceModel.Device;

            AppGlobalState.CurrDeviceGUID = oPetdogDeviceModel.Device.Id;
            AppGlobalState.CurrDeviceIMEI = oPetdogDeviceModel.IMEI;

            BleUtils.CurrIMEI = oPetdogDeviceModel.IMEI;

            var JObjectForIsDeviceBinded = new JObject();

            JObjectForIsDeviceBinded.Add("DeviceIMEI", BleUtils.CurrIMEI);

            var JObjectResponseIsDeviceBinded = WebAPI.CallPostWebAPI("IsDeviceBinded", "POST", JObjectForIsDeviceBinded);

            // A device already bound to another pet is refused here, before any BLE reads.
            if ((bool)JObjectResponseIsDeviceBinded["IsBinded"] == true)
            {
                await DisplayAlert("提示", "经检测，该设备已被绑定到其他宠物，", "ok");
                return;
            }

            // Each of the four reads below follows the same pattern: connect if needed, retry the
            // read up to 10 times until its New flag is true, give up with a failure alert, then
            // disconnect.
            if (oPetdogDeviceModel.Device.State != DeviceState.Connected)
            {
                await BleUtils.ConnectPegDogDevice(oPetdogDeviceModel.Device.Id);
            }

            //每项最多读10次，读不到则绑定失败
            int iTryCount = 0;
            do
            {
                await BleUtils.GetSimNumber_1();
            } while (!BleUtils.NewSim_1 == true && ++iTryCount < 10);

            if (!BleUtils.NewSim_1)
            {
                await DisplayAlert("提示", "绑定失败！", "ok");
                return;
            }

            if (oPetdogDeviceModel.Device.State == DeviceState.Connected)
            {
                await BleUtils.DisconnectPegDogDevice(oPetdogDeviceModel.Device);
            }

            // The device is reconnected for the second SIM half, so each read gets its own
            // connection.
            if (oPetdogDeviceModel.Device.State != DeviceState.Connected)
            {
                await BleUtils.ConnectPegDogDevice(oPetdogDeviceModel.Device.Id);
            }

            iTryCount = 0;
            do
            {
                await BleUtils.GetSimNumber_2();
            } while (!BleUtils.NewSim_2 == true && ++iTryCount < 10);

            if (!BleUtils.NewSim_2)
            {
                await DisplayAlert("提示", "绑定失败！", "ok");
                return;
            }

            if (oPetdogDeviceModel.Device.State == DeviceState.Connected)
            {
                await BleUtils.DisconnectPegDogDevice(oPetdogDeviceModel.Device);
            }

            // The full SIM number is the first half followed by the second, e.g. "AB" + "CD" gives
            // "ABCD".
            BleUtils.CurrSIM = String.Concat(BleUtils.CurrSIM_1, BleUtils.CurrSIM_2);

            //读版本号
            if (oPetdogDeviceModel.Device.State != DeviceState.Connected)
            {
                await BleUtils.ConnectPegDogDevice(oPetdogDeviceModel.Device.Id);
            }

            iTryCount = 0;
            do
            {
                await BleUtils.GetVersion();
            } while (!BleUtils.NewVersion == true && ++iTryCount < 10);

            if (!BleUtils.NewVersion)
            {
                await DisplayAlert("提示", "绑定失败！", "ok");
                return;
            }

            if (oPetdogDeviceModel.Device.State == DeviceState.Connected)
            {
                await BleUtils.DisconnectPegDogDevice(oPetdogDeviceModel.Device);
            }


            //读MAC地址
            if (oPetdogDeviceModel.Device.State != DeviceState.Connected)
            {
                await BleUtils.ConnectPegDogDevice(oPetdogDeviceModel.Device.Id);
            }

            iTryCount = 0;
            do
            {
                await BleUtils.GetMacAddress();
            } while (!BleUtils.NewMacAddress == true && ++iTryCount < 10);

            if (!BleUtils.NewMacAddress)
            {
                await DisplayAlert("提示", "绑定失败！", "ok");
                return;
            }

            if (oPetdogDeviceModel.Device.State == DeviceState.Connected)
            {
                await BleUtils.DisconnectPegDogDevice(oPetdogDeviceModel.Device);
            }

            //调用API
            string url = String.Format(App.DeviceServerURL + "app/device/{0}", oPetdogDeviceModel.IMEI);

            // Configuration pushed to the device server: BLE MAC address, SIM number and firmware
            // version read above.
            var JObjectForDeviceConfig = new JObject();
            JObjectForDeviceConfig.Add("bleAddr", BleUtils.CurrMACADDRESS);
            JObjectForDeviceConfig.Add("phone", BleUtils.CurrSIM);
            JObjectForDeviceConfig.Add("ver", BleUtils.CurrVERSION);

            // The same body serves both the IsDeviceUsed check and the BindPetAndDevice save.
            var PetID = Preferences.Get("PetID", "");

            var JObjectForBindPetAndDevice = new JObject();
            JObjectForBindPetAndDevice.Add("PetID", PetID);
            JObjectForBindPetAndDevice.Add("DeviceIMEI", oPetdogDeviceModel.IMEI);
            JObjectForBindPetAndDevice.Add("DeviceSN", oPetdogDeviceModel.Device.Id.ToString());

            //将当前宠物ID加入本地缓存
            Preferences.Set("CurrPetID", PetID);

            // PetID must parse as a GUID here; Guid.Parse throws otherwise.
            AppGlobalState.CurrPetGUID = Guid.Parse(PetID);

            var JObjectResponseIsDeviceUsed = WebAPI.CallPostWebAPI("IsDeviceUsed", "POST", JObjectForBindPetAndDevice);

            // The device server is configured only when the server reports the device as unused;
            // if that call throws, the method returns with no alert and no binding saved.
            if ((bool)JObjectResponseIsDeviceUsed["IsUsed"] == false)
            {
                try
                {
                    WebAPI.CallPostThirdPartWebAPI(url, "POST", AppGlobalState.PetDogAPI_Authorization_App, JObjectForDeviceConfig);
                }
                catch
                {
                    return;
                }
            }

            //保存绑定结果到远端
            try
            {
                // A false IsSuccess is turned into an exception so it reaches the same failure
                // alert as a network error.
                var JObjectResponseBindPetAndDevice = WebAPI.CallPostWebAPI("BindPetAndDevice", "POST", JObjectForBindPetAndDevice);
                if (!(bool)JObjectResponseBindPetAndDevice["IsSuccess"])
                {
                    throw new Exception("服务器未保存绑定");
                }

                Preferences.Set("CurrDeviceGUID", oPetdogDeviceModel.Device.Id.ToString());
                // The GUID is read back from Preferences, so the global value matches what was
                // stored.
                AppGlobalState.CurrDeviceGUID = Guid.Parse(Preferences.Get("CurrDeviceGUID", ""));

                // After the reads the device was disconnected, so it is reconnected here and
                // marked connected for the rest of the app.
                if (oPetdogDeviceModel.Device.State != DeviceState.Connected)
                {
                    await BleUtils.ConnectPegDogDevice(AppGlobalState.CurrDeviceGUID);
                    AppGlobalState.DeviceConected = true;
                }

                await DisplayAlert("提示", "绑定成功！", "ok");

                // Notifies MessagingCenter subscribers of "DeviceChanged" that the binding
                // changed.
                MessagingCenter.Send<AddDevice>(this, "DeviceChanged");

                AppGlobalState.CurrDeviceIMEI = BleUtils.CurrIMEI;
                Preferences.Set("CurrDeviceIMEI", BleUtils.CurrIMEI);

                Preferences.Set("CurrDeviceGUID", AppGlobalState.CurrDeviceGUID.ToString());

                //刷新宠物绑定状态

                btnBindDevice.IsVisible = false;
                lblBindDeviceIMEI.Text = "IMEI：" + BleUtils.CurrIMEI;
                lblBindDeviceIMEI.IsVisible = true;
                btnUnbindDevice.IsVisible = true;
            }
            catch (Exception err)
            {
                await DisplayAlert("提示", "绑定失败！", "ok");
            }
            finally
            {
                // Runs after both success and failure, closing the list and hiding the mode grid.
                this.gdDeviceList.IsVisible = false;
                this.gdDeviceStatus.IsVisible = false;
            }

        }

        /// <summary>
        /// Reverses the byte order of a 12-hex-digit address by two-character pairs, e.g.
        /// "AABBCCDDEEFF" becomes "FFEEDDCCBBAA"; input shorter than 12 characters makes Substring
        /// throw.
        /// </summary>
        private string ConvertBlueToothAddress(string Address)
        {
            string rtn = string.Empty;
            string[] OriginalAddress = new string[6];
            string[] DestinationAddress = new string[6];
            for (int i = 0; i < 6; i++)
            {
                OriginalAddress[i] = Address.Substring(i * 2, 2);
            }
            for (int i = 0; i < 6; i++)
            {
                DestinationAddress[i] = OriginalAddress[5 - i];
                rtn += DestinationAddress[i];
            }
            return rtn;
        }

        private async void BtnUnbindDevice_Clicked(object sender, EventArgs e)
        {
            //调用API
            string url = String.Format(App.DeviceServerURL + "app/device/{0}", BleUtils.CurrIMEI);

            var JObjectDeviceConfig = new JObject();

            var PetID = Preferences.Get("PetID", "");

            var JObjectForBindPetAndDevice = new JObject();
            JObjectForBindPetAndDevice.Add("PetID", PetID);
            // An empty DeviceIMEI sent to BindPetAndDevice clears the pet's binding on the server.
            JObjectForBindPetAndDevice.Add("DeviceIMEI", "");

            try
            {
                // The device is put into home mode with its light off before the server call, so
                // this happens even when unbinding then fails.
                SwitchDeviceStatus("home");

                await BleUtils.SetDeviceStatusHomeLightOff();

                if (!(bool)WebAPI.CallPostWebAPI("BindPetAndDevice", "POST", JObjectForBindPetAndDevice)["IsSuccess"])
                {
                    throw new Exception("服务器未解除绑定");
                }


                // The stored current device is disconnected only after the server confirms the
                // unbind.
                await BleUtils.DisconnectPegDogDevice(AppGlobalState.CurrDevice);
               
                ObroTia.Global.AppGlobalState.DeviceConected = false;

                await DisplayAlert("提示", "已解绑成功！", "ok");
            }
            catch
            {
                //解绑失败时保留本地的绑定信息
                await DisplayAlert("提示", "解绑失败！", "ok");
                // On failure the stored device GUID, IMEI and mode are left as they were.
                return;
            }

            Preferences.Set("CurrDeviceGUID", "");
            Preferences.Set("CurrDeviceIMEI", "");
            Preferences.Set("CurrDeviceStatus", "");

            // Each key is first set to empty and then removed, so readers that use "" as the
            // default see the same value either way.
            Preferences.Remove("CurrDeviceGUID");
            Preferences.Remove("CurrDeviceIMEI");
            Preferences.Remove("CurrDeviceStatus");


            // Clears the global current device so other code sees no bound tracker.
            AppGlobalState.CurrDeviceGUID = Guid.Empty;
            AppGlobalState.CurrDeviceIMEI = string.Empty;


            // Puts the page back into its unbound state: bind button shown, IMEI label, unbind
            // button and mode grid hidden.
            this.btnBindDevice.IsVisible = true;
            this.lblBindDeviceIMEI.IsVisible = false;
            this.btnUnbindDevice.IsVisible = false;


            this.gdDeviceStatus.IsVisible = false;

        }

        /// <summary>
        /// Highlights the chosen mode button (dark blue background, white text) and resets the
        /// other two, then stores the mode in global state and Preferences so LoadPetInfo can
        /// restore it; a value other than "home", "walk" or "track" changes nothing.
        /// </summary>
        private async void SwitchDeviceStatus(string Status)
        {
            switch (Status)
            {
                //home
                case "home":
                    this.btnHomeStatus.BackgroundColor = Color.FromRgb(35, 75, 105);
                    this.btnWalkStatus.BackgroundColor = Color.AliceBlue;
                    this.btnTrackStatus.BackgroundColor = Color.AliceBlue;

                    this.btnHomeStatus.TextColor = Color.FromRgb(255, 255, 255);
                    this.btnWalkStatus.TextColor = Color.FromRgb(35, 75, 105);
                    this.btnTrackStatus.TextColor = Color.FromRgb(35, 75, 105);
                    Global.AppGlobalState.CurrDeviceStatus = "home";
                    Preferences.Set("CurrDeviceStatus", "home");

                    break;
                //walk
                case "walk":
                    this.btnHomeStatus.BackgroundColor = Color.AliceBlue;
                    this.btnWalkStatus.BackgroundColor = Color.FromRgb(35, 75, 105);
                    this.btnTrackStatus.BackgroundColor = Color.AliceBlue;

                    this.btnHomeStatus.TextColor = Color.FromRgb(35, 75, 105);
                    this.btnWalkStatus.TextColor = Color.FromRgb(255, 255, 255);
                    this.btnTrackStatus.TextColor = Color.FromRgb(35, 75, 105);
                    Global.AppGlobalState.CurrDeviceStatus = "walk";

                    Preferences.Set("CurrDeviceStatus", "walk");

                    break;
                //track
                case "track":
                    this.btnHomeStatus.BackgroundColor = Color.AliceBlue;
                    this.btnWalkStatus.BackgroundColor = Color.AliceBlue;
                    this.btnTrackStatus.BackgroundColor = Color.FromRgb(35, 75, 105);

                    this.btnHomeStatus.TextColor = Color.FromRgb(35, 75, 105);
                    this.btnWalkStatus.TextColor = Color.FromRgb(35, 75, 105);
                    this.btnTrackStatus.TextColor = Color.FromRgb(255, 255, 255);
                    Global.AppGlobalState.CurrDeviceStatus = "track";
                    Preferences.Set("CurrDeviceStatus", "track");

                    break;
            }


        }

        /// <summary>
        /// The button look and stored mode change before the BLE command is sent, so they stay
        /// changed if the command fails; the walk and track handlers below do the same.
        /// </summary>
        private async void BtnHomeStatus_Clicked(object sender, EventArgs e)
        {
            SwitchDeviceStatus("home");

            await BleUtils.SetDeviceStatusHomeLightOff();
        }

        private async void BtnWalkStatus_Clicked(object sender, EventArgs e)
        {

            SwitchDeviceStatus("walk");

            await BleUtils.SetDeviceStatusWalkLightOn();
        }

        private async void BtnTrackStatus_Clicked(object sender, EventArgs e)
        {
            SwitchDeviceStatus("track");

            await BleUtils.SetDeviceStatusTrackLightOn();
        }

        /// <summary>
        /// Pops three modal pages, returning past this page and the two pages opened beneath it.
        /// </summary>
        private async void BtnOK_Clicked(object sender, EventArgs e)
        {
            Navigation.PopModalAsync();
            Navigation.PopModalAsync();
            Navigation.PopModalAsync();
        }
    }
}
