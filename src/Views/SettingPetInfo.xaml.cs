/*
 * Loads one pet's profile from the web API into editable fields and posts the edited record back,
 * using the PetID kept in Preferences. It also binds and unbinds a Bluetooth collar for that pet.
 * A scan lists nearby devices that report an IMEI. Tapping one reads its SIM number, version and
 * Bluetooth address, registers it with the device server and records the binding through the web
 * API. petJObject holds the loaded record and is reused as the save payload, while the G_ fields
 * carry avatar and device values changed by upload, bind or unbind so that saving sends them. The
 * BLE steps share static state in BleUtils and AppGlobalState, and other pages are told of changes
 * through MessagingCenter.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Collections.ObjectModel;

using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Essentials;

using Plugin.BLE.Abstractions.Contracts;

using Xamarin.Forms.Xaml;

using ImageCircle.Forms.Plugin.Abstractions;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Newtonsoft.Json.Linq;

using ObroTia.Models;
using ObroTia.Utils;
using ObroTia.Global;

namespace ObroTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingPetInfo : ContentPage
    {
        /// <summary>
        /// Holds the last photo picked in PetHeadPic_Clicked; its stream is read once for the
        /// upload.
        /// </summary>
        public MediaFile pickFile1;

        /// <summary>
        /// Set only by LoadPetInfo, and only when a PetID is stored. BtnSaveInfo_Clicked edits this
        /// same object and posts it, so properties it does not overwrite, such as Species and
        /// Gender, go back exactly as they were loaded.
        /// </summary>
        private JObject petJObject;

        /// <summary>
        /// Rebuilt empty at the start of every scan and bound to lvDeviceList once the scan loop
        /// ends.
        /// </summary>
        public ObservableCollection<PetdogDeviceModel> DeviceModelList { get; set; } = null;

        /// <summary>
        /// Working copies of values that BtnSaveInfo_Clicked writes into petJObject; avatar upload,
        /// binding and unbinding update them during the session.
        /// </summary>
        string G_Gender = "公";
        string G_AvatarUrl = String.Empty;
        string G_DeviceIMEI = string.Empty;
        string G_DeviceSN = string.Empty;
        string G_DeviceStatus = String.Empty;

        public SettingPetInfo()
        {
            InitializeComponent();

            // Emptied before loading so the Trim() calls in BtnSaveInfo_Clicked have a string to
            // work on even if no pet record is loaded.
            entPetName.Text = String.Empty;
            entYearsOld.Text = String.Empty;
            entHeight.Text = String.Empty;
            entWeight.Text = String.Empty;
            entLabels.Text = String.Empty;

            // Runs once, synchronously, in the constructor; CallGetWebAPI returns a JObject
            // directly, so building the page waits for the request.
            LoadPetInfo();

        }

        /// <summary>
        /// Left empty, so coming back to this page does not reload the pet data.
        /// </summary>
        protected override void OnAppearing()
        {
        }

        /// <summary>
        /// 加载宠物信息
        /// </summary>
        private void LoadPetInfo()
        {

            // An empty result (no PetID stored) skips all loading and leaves petJObject null.
            string strPetID = Preferences.Get("PetID", "");
            if (strPetID != "")
            {
                //获取宠物信息
                this.petJObject = WebAPI.CallGetWebAPI("GetPet", "?PetID=" + strPetID, "GET");

                // Each indexer expects the response to contain the key; a missing key gives a null
                // JToken and ToString then throws.
                G_AvatarUrl = this.petJObject["AvatarUrl"].ToString();
                G_DeviceIMEI = this.petJObject["DeviceIMEI"].ToString();
                G_DeviceSN = this.petJObject["DeviceSN"].ToString();
                G_DeviceStatus = this.petJObject["DeviceStatus"].ToString();

                // AvatarUrl stores only the file name without extension; for PetID "p1" and
                // AvatarUrl "123" the image is read from .../upload/pet/p1/123.jpg, the same
                // pattern the upload uses.
                if (!(String.IsNullOrEmpty(G_AvatarUrl)))
                {
                    PetHeadPic.Source = "http://pet.example/upload/pet/" + strPetID + "/" + (string)this.petJObject["AvatarUrl"] + ".jpg";
                }
                else
                {
                    PetHeadPic.Source = "http://pet.example/Images/DogFace.png";
                }

                entPetName.Text = this.petJObject["PetName"].ToString();
                lblSpecies.Text = this.petJObject["Species"].ToString();
                lblGender.Text = this.petJObject["Gender"].ToString();
                entYearsOld.Text = this.petJObject["YearsOld"].ToString();

                entWeight.Text = this.petJObject["PetWeight"].ToString();

                entHeight.Text = this.petJObject["PetHeight"].ToString();
                entLabels.Text = this.petJObject["Labels"].ToString();
                                

                // A non-empty IMEI means a device is bound, so the IMEI label and unbind button
                // are shown instead of the scan button; bind and unbind switch the same three
                // controls.
                if (this.petJObject["DeviceIMEI"].ToString() != "")
                {
                    btnScanDevice.IsVisible = false;

                    lblBindDeviceIMEI.Text = "IMEI：" + G_DeviceIMEI ;

                    lblBindDeviceIMEI.IsVisible = true;

                    btnUnbindDevice.IsVisible = true;
                }
                else
                {
                    btnScanDevice.IsVisible = true;
                    lblBindDeviceIMEI.IsVisible = false;
                    btnUnbindDevice.IsVisible = false;
                }

            }


        }


        /// <summary>
        /// 关闭当前模式页面
        /// </summary>
        private async void ToolbarItem_Clicked(object sender, EventArgs e)
        {
            // Closes the page with PopModalAsync, so this page must have been pushed modally.
            await Navigation.PopModalAsync();
        }



        /// <summary>
        /// 返回上一步
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void BtnNavBack_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();

        }



        /// <summary>
        /// 保存基本信息
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void BtnSaveInfo_Clicked(object sender, EventArgs e)
        {

            // Both IDs come from Preferences; an absent value becomes an empty string in the query
            // and payload.
            string strPetID = Preferences.Get("PetID", "");
            string strUserID = Preferences.Get("UserID", "");

            //获取当前用户信息
            JObject oUserInfoJObject = WebAPI.CallGetWebAPI("GetUserInfoDetail", "?UserID=" + strUserID, "GET");

            // Checks run in the order name, age, height, weight; the first empty one shows an
            // alert and returns before anything is posted.
            if (entPetName.Text.Trim() == "")
            {
                    await DisplayAlert("提示", " 怎么能没有名字呢？", "知道了");
                    return;

            }

            if(entYearsOld.Text.Trim() == "")
            {
                await DisplayAlert("提示", " 怎么说也得有年龄呀!", "知道了");
                return;
            }

            

            if(entHeight.Text.Trim() == "")
            {
                await DisplayAlert("提示", " 别忘了肩高!", "知道了");
                return;
            }

            if(entWeight.Text.Trim() == "")
            {
                await DisplayAlert("提示", " 别忘了体重!", "知道了");
                return;
            }
            
            if(entLabels.Text.Trim() == "")
            {
                // An empty label is replaced in the entry itself, so the placeholder text is both
                // saved and left on screen.
                entLabels.Text = "主人什么也没写～";
            }

            string strSpecies = lblSpecies.Text;
            string strPetName = entPetName.Text.Trim();
           
            string strGender = this.G_Gender;
            string strYearsOld = entYearsOld.Text.Trim().ToString();
            string strHeight = entHeight.Text.Trim().ToString();

            string strWeight = entWeight.Text.Trim().ToString();
            string strLabels = entLabels.Text.Trim();
           
            // Only these properties are overwritten in the loaded record; the values are sent as
            // trimmed strings, not numbers.
            petJObject["PetID"] = strPetID;
            petJObject["PetName"] = strPetName;
            petJObject["YearsOld"] = strYearsOld;
            petJObject["PetHeight"] = strHeight;
            petJObject["PetWeight"] = strWeight;
            petJObject["Labels"] = strLabels;
            petJObject["UserID"] = strUserID;
            
            // These may differ from the loaded values if an avatar was uploaded or a device bound
            // or unbound on this page before saving.
            petJObject["AvatarUrl"] = this.G_AvatarUrl;
            petJObject["DeviceIMEI"] = this.G_DeviceIMEI;
            petJObject["DeviceSN"] = this.G_DeviceSN;
            petJObject["DeviceStatus"] = this.G_DeviceStatus;

            //保存宠物信息
            JObject oResultJObject = WebAPI.CallPostWebAPI("UpdatePetInfo", "POST", petJObject);

            // The page closes only on success; when IsSuccess is false it stays open without a
            // message.
            if ((bool)oResultJObject["IsSuccess"])
            {
                await Navigation.PopModalAsync();
            }
        }


        /// <summary>
        /// Shows the device overlay, resets BleUtils and prepares BLE with the argument 2000, then
        /// walks AppGlobalState.PetDogDeviceList. Each device is connected, asked for its IMEI,
        /// added to the list if it answers, and disconnected.
        /// </summary>
        private async void BtnScanDevice_Clicked(object sender, EventArgs e)
        {
            lblScanning.Text = "正扫描可连接设备...";
            BleUtils.Reset();
            gdDeviceList.IsVisible = true;
            lblScanning.IsVisible = true;
            
            lvDeviceList.IsVisible = false;

            DeviceModelList = new ObservableCollection<PetdogDeviceModel>();

            //启动
            try
            {
                // If preparation throws, the overlay is hidden, preparation is cancelled and
                // nothing is listed.
                await BleUtils.PrepareBLeForPetDogDevice(2000);
            }
            catch(Exception exp)
            {
                string strErrMsg = exp.ToString();
                gdDeviceList.IsVisible = false;
                await BleUtils.CancelPrepareBLeForPetDogDevice();
                return;
            }

            //显示扫描到的设备
            foreach (IDevice device in AppGlobalState.PetDogDeviceList)
            {
                if (device != null)
                {
                    try
                    {
                        // Connects only when the device is neither connected nor connecting, so a
                        // link that is already live is reused.
                        if((device.State != Plugin.BLE.Abstractions.DeviceState.Connected)&&(device.State != Plugin.BLE.Abstractions.DeviceState.Connecting))
                        {
                            await BleUtils.ConnectPegDogDevice(device);
                        }

                        //最多读10次，读不到IMEI的设备不列出
                        int iTryCount = 0;
                        // The pre-increment ends the loop after 10 GetIMEI calls at most. The
                        // check after call 10 makes iTryCount 10, which fails "< 10", so a silent
                        // device costs about 10 × 100 ms plus the call time.
                        do
                        {
                            await BleUtils.GetIMEI();
                            await Task.Delay(100);
                        }
                        while (!BleUtils.NewIMEI && ++iTryCount < 10);

                        // Throwing here sends a device that never reported an IMEI to the catch
                        // below, which leaves it out of the list.
                        if (!BleUtils.NewIMEI)
                        {
                            throw new TimeoutException("设备未返回IMEI");
                        }

                        // IMEI is taken from the shared BleUtils.CurrIMEI, so it must be read
                        // right after this device's GetIMEI loop, before another device is
                        // queried.
                        PetdogDeviceModel oPetdogDeviceModel = new PetdogDeviceModel
                        {
                            DeviceID = device.Id.ToString(),
                            DeviceName = device.Name.ToString(),
                            IMEI = BleUtils.CurrIMEI,
                            DeviceTips="IMEI: "+BleUtils.CurrIMEI,
                            Device = device
                        };
                        DeviceModelList.Add(oPetdogDeviceModel);
                    }
                    catch (Exception ex)
                    {
                        // On any failure the device is connected again with errors ignored, and
                        // continue skips the disconnect step below for this device.
                        string strErrMsg = ex.ToString();
                        try
                        {
                            await BleUtils.ConnectPegDogDevice(device);
                        }
                        catch (Exception)
                        {
                        }

                        continue;
                    }

                    try
                    {
                        // A listed device is disconnected again; errors here are ignored so the
                        // loop goes on to the next device.
                        await BleUtils.DisconnectPegDogDevice(device);
                    }
                    catch (Exception) { }
                }
               
            }

            // The list is bound only after every device has been tried, so entries appear all at
            // once.
            this.lvDeviceList.ItemsSource = DeviceModelList;

            lblScanning.IsVisible = false;
            lvDeviceList.IsVisible = true;
            // The reset hint appears only when the scan found no devices at all; if devices were
            // found but none reported an IMEI, an empty list is shown.
            if( AppGlobalState.PetDogDeviceList.Count == 0 )
            {
                lblScanning.Text = "没有发现设备... 别着急，如果您的设备已经充过电，那么最简单的办法是用配套充电器为其搭电复位，然后再试试。";

                lblScanning.IsVisible = true;
                lvDeviceList.IsVisible = false;

            }


            //取消扫描
            try
            {
                // If cancelling the scan throws, ClearBLE is called instead.
                await BleUtils.CancelPrepareBLeForPetDogDevice();
            }
            catch (Exception ex)
            {
                string strErrMsg = ex.ToString();
                await BleUtils.ClearBLE();
            }

        }

        private void BtnCloseDeviceList_Clicked(object sender, EventArgs e)
        {
            // Only hides the overlay; a running scan is not cancelled here.
            gdDeviceList.IsVisible = false;
        }
        /// <summary>
        /// 16进制字符串转byte数组
        /// </summary>
        /// <param name="hexString"></param>
        /// <returns></returns>
        private static byte[] strToToHexByte(string hexString)
        {
            // Spaces are removed first and an odd length is padded with one space so the length
            // divides by 2. Example: "0A 1F" becomes "0A1F" and yields {0x0A, 0x1F}.
            hexString = hexString.Replace(" ", "");
            if ((hexString.Length % 2) != 0)
                hexString += " ";
            byte[] returnBytes = new byte[hexString.Length / 2];
            for (int i = 0; i < returnBytes.Length; i++)
                returnBytes[i] = Convert.ToByte(hexString.Substring(i * 2, 2), 16);
            return returnBytes;
        }
        /// <summary>
        /// 宠物手环被点击时
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void LvDeviceList_ItemTapped(object sender, ItemTappedEventArgs e)
        {

            // Checks with the server that the IMEI is free, then reads SIM number, version and
            // Bluetooth address over BLE. It registers the device with the device server if the
            // web API says it is unused, binds it to the pet, and stores it as the current device.
            lblDeviceListTitle.Text = "正在绑定...";           

            // The cast gives null if the tapped item is not a PetdogDeviceModel.
            PetdogDeviceModel oPetdogDeviceModel = e.Item as PetdogDeviceModel;


            //验证当前设备是否已被绑定
            JObject oBindJObject = new JObject();
            oBindJObject.Add("DeviceIMEI", oPetdogDeviceModel.IMEI);

            JObject oReturnJObject = WebAPI.CallPostWebAPI("IsDeviceBinded", "POST", oBindJObject);
            // A device already bound to another pet stops the flow here, before any BLE traffic.
            if ((bool)oReturnJObject["IsBinded"]== true)
            {
                await DisplayAlert("提示", "该设备已被绑定到其他宠物。如果想继续绑定到当前宠物，请先将它与其他宠物解绑。", "知道了");

                lblDeviceListTitle.Text = "可连接设备";

                return;
            }

            //连接设备
            try
            {
                // This overload is given the device Id, while the scan loop passes the IDevice
                // itself.
                if ((oPetdogDeviceModel.Device.State != Plugin.BLE.Abstractions.DeviceState.Connected) && (oPetdogDeviceModel.Device.State != Plugin.BLE.Abstractions.DeviceState.Connecting))
                {
                    await BleUtils.ConnectPegDogDevice(oPetdogDeviceModel.Device.Id);
                }

                //读取手机号（每项最多读10次，读不到则绑定失败）
                int iTryCount = 0;
                // Same retry pattern as the IMEI read: up to 10 calls about 100 ms apart, then a
                // timeout exception.
                do
                {
                    await BleUtils.GetSimNumber_1();
                    await Task.Delay(100);
                }
                while (!BleUtils.NewSim_1 && ++iTryCount < 10);

                if (!BleUtils.NewSim_1)
                {
                    throw new TimeoutException("设备未返回手机号");
                }

                //调整服务
                if ((oPetdogDeviceModel.Device.State != Plugin.BLE.Abstractions.DeviceState.Connected) && (oPetdogDeviceModel.Device.State != Plugin.BLE.Abstractions.DeviceState.Connecting))
                {
                    await BleUtils.ConnectPegDogDevice(oPetdogDeviceModel.Device.Id);
                }

                iTryCount = 0;
                do
                {
                    await BleUtils.GetSimNumber_2();
                    await Task.Delay(100);
                }
                while (!BleUtils.NewSim_2 && ++iTryCount < 10);

                if (!BleUtils.NewSim_2)
                {
                    throw new TimeoutException("设备未返回手机号");
                }

                // The full number is the first half followed by the second, in that order.
                BleUtils.CurrSIM = BleUtils.CurrSIM_1 + BleUtils.CurrSIM_2;



                //调整服务
                if ((oPetdogDeviceModel.Device.State != Plugin.BLE.Abstractions.DeviceState.Connected) && (oPetdogDeviceModel.Device.State != Plugin.BLE.Abstractions.DeviceState.Connecting))
                {
                    await BleUtils.ConnectPegDogDevice(oPetdogDeviceModel.Device.Id);
                }

                //读取
                iTryCount = 0;
                do
                {
                    await BleUtils.GetVersion();
                    await Task.Delay(100);

                } while (!BleUtils.NewVersion && ++iTryCount < 10);

                if (!BleUtils.NewVersion)
                {
                    throw new TimeoutException("设备未返回版本号");
                }


                //调整服务
                if ((oPetdogDeviceModel.Device.State != Plugin.BLE.Abstractions.DeviceState.Connected) && (oPetdogDeviceModel.Device.State != Plugin.BLE.Abstractions.DeviceState.Connecting))
                {
                    await BleUtils.ConnectPegDogDevice(oPetdogDeviceModel.Device.Id);
                }

                //读取设备蓝牙地址
                iTryCount = 0;
                do
                {
                    await BleUtils.GetMacAddress();
                    await Task.Delay(100);

                } while (!BleUtils.NewMacAddress && ++iTryCount < 10);

                if (!BleUtils.NewMacAddress)
                {
                    throw new TimeoutException("设备未返回蓝牙地址");
                }



                // Disconnects only if the link is still up after all four reads.
                if (oPetdogDeviceModel.Device.State == Plugin.BLE.Abstractions.DeviceState.Connected)
                {
                    await BleUtils.DisconnectPegDogDevice(oPetdogDeviceModel.Device);
                }

            }
            catch (Exception ex)
            {
                await DisplayAlert("提示", "设备在绑定时开了点小差！别急，您可以用配套的充电器为其搭电复位，然后再试试。", "知道了");
                lblDeviceListTitle.Text = "可连接设备";

                string ss = ex.ToString();

                return;
            }

            //绑定设备
            string strApiUrl = App.DeviceServerURL + "app/device/" + oPetdogDeviceModel.IMEI;

            
            JObject oParamJObject = new JObject();

            // The payload uses the BleUtils Curr values filled by the reads above, so those reads
            // must succeed first.
            oParamJObject.Add("bleAddr", BleUtils.CurrMACADDRESS);
            oParamJObject.Add("phone", BleUtils.CurrSIM);
            oParamJObject.Add("ver", BleUtils.CurrVERSION);

            string strPetID = Preferences.Get("PetID", "");

            JObject oJObject = new JObject();
            oJObject.Add("PetID", strPetID);
            oJObject.Add("DeviceIMEI", oPetdogDeviceModel.IMEI);
            oJObject.Add("DeviceSN", oPetdogDeviceModel.Device.Id.ToString());

            // The current pet is recorded before the binding result is known. Guid.Parse throws if
            // PetID is not a GUID string, and this line is outside any try.
            Preferences.Set("CurrPetID", strPetID);
            AppGlobalState.CurrPetGUID = Guid.Parse(strPetID);


            
            // Registration with the device server happens only when the web API reports the IMEI
            // unused; an already used device skips it and goes straight to binding.
            JObject oJResult = WebAPI.CallPostWebAPI("IsDeviceUsed", "POST", oJObject);
            if((bool)oJResult["IsUsed"] == false)
            {
                try
                {
                     // Not awaited; an exception from it aborts the binding with a failure alert.
                     WebAPI.CallPostThirdPartWebAPI(strApiUrl, "POST", AppGlobalState.PetDogAPI_Authorization_App, oParamJObject);
                }
                catch (Exception)
                {
                    await DisplayAlert("提示", "绑定失败！", "知道了");
                    lblDeviceListTitle.Text = "可连接设备";
                    return;
                }
                
            }



            try
            {
                // IsSuccess false is turned into an exception so it takes the same failure path as
                // a thrown error.
                JObject oJBindResult = WebAPI.CallPostWebAPI("BindPetAndDevice", "POST", oJObject);
                if (!(bool)oJBindResult["IsSuccess"])
                {
                    throw new Exception("服务器未保存绑定");
                }

                //绑定成功后才记下设备，保存宠物信息时一并提交
                G_DeviceIMEI = oPetdogDeviceModel.IMEI;
                G_DeviceSN = oPetdogDeviceModel.DeviceID;
                this.G_DeviceStatus = "home";

                Preferences.Set("CurrDeviceGUID", oPetdogDeviceModel.Device.Id.ToString());
                AppGlobalState.CurrDeviceGUID = Guid.Parse(Preferences.Get("CurrDeviceGUID", ""));

                Preferences.Set("CurrDeviceIMEI", oPetdogDeviceModel.IMEI);
                AppGlobalState.CurrDeviceIMEI = oPetdogDeviceModel.IMEI;

                AppGlobalState.CurrDevice = oPetdogDeviceModel.Device;

                AppGlobalState.CurrDeviceGUID = oPetdogDeviceModel.Device.Id;
                AppGlobalState.CurrDeviceIMEI = oPetdogDeviceModel.IMEI;

                await DisplayAlert("提示", "绑定成功！", "知道了");
                
                // Tells subscribers the pet's device changed.
                MessagingCenter.Send<SettingPetInfo>(this, "DeviceChanged");//通知修改狗头

                btnScanDevice.IsVisible = false;
                lblBindDeviceIMEI.Text = "IMEI：" + AppGlobalState.CurrDeviceIMEI;
                lblBindDeviceIMEI.IsVisible = true;
                btnUnbindDevice.IsVisible = true;
            }
            catch (Exception ex)
            {
                string strErrMsg = ex.ToString();
                await DisplayAlert("提示", "绑定失败！", "知道了");
                lblDeviceListTitle.Text = "可连接设备";

            }
            finally
            {

                // Runs on success and on failure, so the overlay always closes after a bind
                // attempt that got this far.
                gdDeviceList.IsVisible = false;
            }

            lblDeviceListTitle.Text = "可连接设备";


        }
        /// <summary>
        /// Splits the first 12 characters into six two-character pairs and joins them in reverse
        /// order. Example: "112233445566" gives "665544332211". Shorter input throws and extra
        /// characters are ignored.
        /// </summary>
        private string ConvertBlueToothAddress(string Address)
        {
            string strMsg = String.Empty;
            string[] str1 = new string[6];
            string[] str2 = new string[6];
            for (int i = 0; i < 6; i++)
            {
                str1[i] = Address.Substring(i*2, 2);

            }
            for (int i = 0; i < 6; i++)
            {
                str2[i] = str1[5 - i];

                strMsg = strMsg + str2[i];

            }

            return strMsg;
        }

        //解绑设备
        private async void BtnUnbindDevice_Clicked(object sender, EventArgs e)
        {

            // Unbinding posts BindPetAndDevice with empty SN and IMEI for this pet.
            string strPetID = Preferences.Get("PetID", "");

            JObject oJObject = new JObject();
            oJObject.Add("PetID", strPetID);
            oJObject.Add("DeviceSN", "");
            oJObject.Add("DeviceIMEI", "");

            try
            {
                JObject oJResult = WebAPI.CallPostWebAPI("BindPetAndDevice", "POST", oJObject);
                if (!(bool)oJResult["IsSuccess"])
                {
                    throw new Exception("服务器未解除绑定");
                }
                await DisplayAlert("提示", "解绑成功！", "知道了");
                MessagingCenter.Send<SettingPetInfo>(this, "DeviceChanged");//通知修改狗头

                //解绑成功后才清除本地的设备信息
                if (AppGlobalState.CurrDeviceIMEI == this.G_DeviceIMEI)
                {
                    // Values are set to empty and then removed, so later Preferences.Get calls
                    // return their defaults.
                    Preferences.Set("CurrDeviceGUID", "");
                    Preferences.Set("CurrDeviceIMEI", "");
                    Preferences.Set("CurrDeviceStatus", "");

                    Preferences.Remove("CurrDeviceGUID");
                    Preferences.Remove("CurrDeviceIMEI");
                    Preferences.Remove("CurrDeviceStatus");

                    AppGlobalState.DeviceConected = false;
                    AppGlobalState.CurrDeviceGUID = Guid.Empty;
                    AppGlobalState.CurrDeviceIMEI = string.Empty;
                    // Status goes back to "home" instead of becoming empty.
                    AppGlobalState.CurrDeviceStatus = "home";
                    AppGlobalState.CharacteristicWrite = null;
                    AppGlobalState.CharacteristicNotify = null;
                    AppGlobalState.Service = null;
                    AppGlobalState.CurrDevice = null;

                }
                // Cleared whether or not this was the current device, so the next save sends an
                // empty device; G_DeviceStatus keeps its value.
                G_DeviceIMEI = string.Empty;
                G_DeviceSN = string.Empty;

                btnScanDevice.IsVisible = true;
                lblBindDeviceIMEI.IsVisible = false;
                btnUnbindDevice.IsVisible = false;
            }
            catch (Exception ex)
            {
                string strErrMsg = ex.ToString();
                await DisplayAlert("提示", "解绑失败！", "知道了");
            }
        }
       
        /// <summary>
        /// 选择头像图片
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        async void PetHeadPic_Clicked(object sender, EventArgs e)
        {

            // Stops with an alert when photo picking is not supported on the device.
            if (!CrossMedia.Current.IsPickPhotoSupported)
            {
               await  DisplayAlert("错误提示", "未获得权限读取相册", "确认");
               return;
            }
             
             // The photo is resized so its larger side is at most 400 and compressed at quality 80
             // before upload.
             var file = await CrossMedia.Current.PickPhotoAsync(new PickMediaOptions
             {
                 PhotoSize = PhotoSize.MaxWidthHeight,
                 MaxWidthHeight = 400,
                 CompressionQuality = 80,
                 SaveMetaData = true,
                 RotateImage = true,//自动适配拍照照片方向
             });

             if (file == null)
                 return;


             pickFile1 = file;


             if (pickFile1 != null)
             {
                 // The local file is shown at once as a preview while the upload runs.
                 PetHeadPic.Source = file.Path;
                
                //保存头像
                 string strPicName = DateTime.Now.Ticks.ToString();

                //上传头像文件到服务器
               
                 HttpClient httpClient = new HttpClient();
                 var multiContent = new MultipartFormDataContent();

                 var streamContent = new StreamContent(pickFile1.GetStream());

                 streamContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                 streamContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data");


                 streamContent.Headers.ContentDisposition.FileName = strPicName + ".jpg";

                 multiContent.Add(streamContent);


                 string strPetID = Preferences.Get("PetID", "");

                 // Sent as the PicDir form field, giving "pet/<PetID>" along with the file.
                 var fileRelateContent = new StringContent("pet/" + strPetID);


                 multiContent.Add(fileRelateContent, "PicDir");


                HttpResponseMessage oUploadResponse = await httpClient.PostAsync(App.WebAPIURL + "UploadHeadPic/", multiContent);
                // On failure the local preview stays and G_AvatarUrl keeps its old value.
                if (!oUploadResponse.IsSuccessStatusCode)
                {
                    await DisplayAlert("提示", "头像上传失败！", "知道了");
                    return;
                }

                 this.G_AvatarUrl = strPicName; //用该字段保存照片文件名，因为与数据库需匹配，上传成功后才记下


                 // Swaps the preview to the server copy, using the same URL pattern as
                 // LoadPetInfo.
                 PetHeadPic.Source = "http://pet.example/upload/pet/" + strPetID + "/" + strPicName + ".jpg";



                JObject oHeadPicJObject = new JObject();
                oHeadPicJObject.Add("PetID", strPetID);
                oHeadPicJObject.Add("AvatarUrl", strPicName);

                //保存宠物信息
                JObject oJResultJObject = WebAPI.CallPostWebAPI("SavePetAvatarUrl", "POST", oHeadPicJObject);

                if ((bool)oJResultJObject["IsSuccess"]==true)
                {
                    MessagingCenter.Send<SettingPetInfo>(this, "PetHeadPicChanged");//通知修改狗头
                }
             }
        }

    }
}
