/*
 * Handles the home page's device controls: three mode buttons (home, walk, track), a connect
 * button with a battery readout, a disconnect button, and links to goods and encyclopedia pages. A
 * mode click checks for a stored device GUID, copies it into AppGlobalState, disables the buttons,
 * stops the battery poll and starts that mode's timer. DetectingSwitchHome, DetectingSwitchWalk or
 * DetectingSwitchTrack then connects if needed, sends the BLE command, and records the mode in
 * AppGlobalState and in the "CurrDeviceStatus" preference. Each also reports the lost flag through
 * TogglePetLostState and retries up to ten times. DetectingDeviceStatus repaints from that
 * preference and reports success when the stored mode differs from G_LastState.
 */
using AiForms.Effects;
using Newtonsoft.Json.Linq;
using Plugin.BLE.Abstractions.Exceptions;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using SkiaSharp.Views.Forms;
using System;
using System.Timers;
using Timer = System.Timers.Timer;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ObroTia.Global;
using ObroTia.Utils;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;

namespace ObroTia.Views
{
    /// <summary>
    /// 主页
    /// </summary>
    public partial class Home : ContentPage
    {
        // Battery and mode-switch polls; nothing else creates them, the constructor wires them.
        Timer tmrBattery = new Timer(), tmrSwitchHome = new Timer(), tmrSwitchWalk = new Timer(), tmrSwitchTrack = new Timer();

        /// <summary>
        /// 显示设备状态
        /// </summary>
        /// <param name="Status"></param>
        private void
            ShowDeviceStatus(string Status)
        {
            // The work is queued with BeginInvokeOnMainThread, so the timer callbacks below can
            // call this from their worker threads; the repaint happens later, not before this
            // returns.
            Device.BeginInvokeOnMainThread(() =>
            {
                // Status must match one of these lowercase values exactly; any other value,
                // including null, reaches default and changes nothing.
                switch (Status)
                {
                    case "home":
                        // An exception here is swallowed: the remaining assignments in the block
                        // are skipped, but nothing escapes the main-thread callback.
                        try
                        {
                            // All three mode cases follow one pattern: the chosen button gets the
                            // #627E93 fill with white text, and the other two return to AliceBlue
                            // with RGB(35, 75, 105) text, so exactly one mode looks selected.
                            btnHomeStatus.BackgroundColor = ColorConverters.FromHex("#627E93");
                            btnWalkStatus.BackgroundColor = Color.AliceBlue;
                            btnTrackStatus.BackgroundColor = Color.AliceBlue;
                            btnHomeStatus.TextColor = ColorConverters.FromHex("#FFFFFF");
                            btnWalkStatus.TextColor = Color.FromRgb(35, 75, 105);
                            btnTrackStatus.TextColor = Color.FromRgb(35, 75, 105);
                        }
                        catch (Exception)
                        {

                        }
                        break;
                    case "walk":
                        try
                        {
                            btnHomeStatus.BackgroundColor = Color.AliceBlue;
                            btnWalkStatus.BackgroundColor = ColorConverters.FromHex("#627E93");
                            btnTrackStatus.BackgroundColor = Color.AliceBlue;
                            btnHomeStatus.TextColor = Color.FromRgb(35, 75, 105);
                            btnWalkStatus.TextColor = ColorConverters.FromHex("#FFFFFF");
                            btnTrackStatus.TextColor = Color.FromRgb(35, 75, 105);
                        }
                        catch (Exception)
                        {

                        }
                        break;
                    case "track":
                        try
                        {
                            btnHomeStatus.BackgroundColor = Color.AliceBlue;
                            btnWalkStatus.BackgroundColor = Color.AliceBlue;
                            btnTrackStatus.BackgroundColor = ColorConverters.FromHex("#627E93");
                            btnHomeStatus.TextColor = Color.FromRgb(35, 75, 105);
                            btnWalkStatus.TextColor = Color.FromRgb(35, 75, 105);
                            btnTrackStatus.TextColor = ColorConverters.FromHex("#FFFFFF");
                        }
                        catch (Exception)
                        {

                        }
                        break;
                    // "disconnect" is accepted but leaves every control as it is here;
                    // DetectingDeviceStatus reacts to the same value by hiding the battery icon.
                    case "disconnect":

                        break;
                    case "nodevice":
                        try
                        {
                            // Hides the connect, track, mode and battery controls and leaves only
                            // the label, whose text says no locator is bound.
                            lblConnected.Text = "未绑定定位器";
                            lblConnected.IsVisible = true;
                            btnConnect.IsVisible = false;
                            btnTrack.IsVisible = false;
                            btnHomeStatus.IsVisible = false;
                            btnWalkStatus.IsVisible = false;
                            btnTrackStatus.IsVisible = false;
                            btnBattery.IsVisible = false;
                            lblBattery.IsVisible = false;
                        }
                        catch (Exception)
                        {

                        }
                        break;
                    default:
                        break;
                }
            });
        }

        /// <summary>
        /// 连接按钮
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void btnConnect_Clicked(object sender, EventArgs e)
        {
            // The buttons are disabled here and re-enabled at the end of this same call with no
            // await between, so they end up enabled on both branches.
            btnHomeStatus.IsEnabled = false;
            btnWalkStatus.IsEnabled = false;
            btnTrackStatus.IsEnabled = false;
            btnConnect.IsEnabled = false;
            // An empty CurrDeviceGUID preference means no device is stored; then only the enable
            // toggling above and below happens.
            if (Preferences.Get("CurrDeviceGUID", "") != "")
            {
                btnConnect.IsEnabled = false;
                lblConnected.Text = string.Empty;
                lblConnected.IsVisible = true;
                btnBattery.IsVisible = true;
                lblBattery.IsVisible = true;
                // The label shows a "fetching" placeholder until DetectingBattery replaces it with
                // a percentage, a low-battery warning or an empty string.
                lblBattery.Text = "获取中";

                //显示电量
                tmrBattery.Interval = 500;
                // With a 500 ms interval and the ten-try cap in DetectingBattery, a device that
                // never answers is dropped after about eleven ticks, roughly 5.5 s plus the BLE
                // time of each try.
                tmrBattery.Start();
            }
            btnHomeStatus.IsEnabled = true;
            btnWalkStatus.IsEnabled = true;
            btnTrackStatus.IsEnabled = true;
            btnConnect.IsEnabled = true;
        }

        /// <summary>
        /// 切换回家
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void BtnHomeStatus_Clicked(object sender, EventArgs e)
        {
            // Turns the shared status timer on before the switch; DetectingDeviceStatus turns it
            // off once the stored mode differs from G_LastState, and a switch handler turns it off
            // after ten failures.
            AppGlobalState.pTimerDeviceStatus.Enabled = true;

            // The "communicating with the device" text stays until DetectingDeviceStatus or a
            // failed switch replaces it.
            lblConnected.Text = "正在与设备通讯...";

            bool BeforeState = AppGlobalState.CurrDeviceStatus == "home";

            // Without a stored GUID, the flag and message above are still set, but no switch is
            // attempted.
            if (Preferences.Get("CurrDeviceGUID", "") != "")
            {
                // The stored value must be a valid GUID string, or Guid.Parse throws
                // FormatException. It is copied because the switch handler connects with
                // AppGlobalState.CurrDeviceGUID, not the preference.
                AppGlobalState.CurrDeviceGUID = Guid.Parse(Preferences.Get("CurrDeviceGUID", ""));

                DeviceButtonStatus(false);
                // Stopping the battery poll keeps its BLE reads from running alongside the mode
                // command; the poll is not restarted by the switch handlers.
                tmrBattery.Stop();
                tmrBattery.Enabled = false;
                tmrSwitchHome.Enabled = true;
                // The BLE work runs in DetectingSwitchHome when this timer elapses, not in the
                // click handler. The buttons stay disabled until DetectingDeviceStatus re-enables
                // them or the handler gives up.
                tmrSwitchHome.Start();
            }
        }

        /// <summary>
        /// 切换遛狗
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void BtnWalkStatus_Clicked(object sender, EventArgs e)
        {
            AppGlobalState.pTimerDeviceStatus.Enabled = true;

            lblConnected.Text = "正在与设备通讯...";

            bool BeforeState = AppGlobalState.CurrDeviceStatus == "walk";

            if (Preferences.Get("CurrDeviceGUID", "") != "")
            {
                AppGlobalState.CurrDeviceGUID = Guid.Parse(Preferences.Get("CurrDeviceGUID", ""));

                DeviceButtonStatus(false);
                tmrBattery.Stop();
                tmrBattery.Enabled = false;
                // Same sequence as the home button, using the walk timer and DetectingSwitchWalk.
                tmrSwitchWalk.Enabled = true;
                tmrSwitchWalk.Start();
            }

            // Runs whether or not a device is stored. GetLastKnownLocationAsync can return null,
            // and the cached position is then left unchanged.
            if (LocationUtils.IsLocationAvailable())
            {
                IGeolocator locator = CrossGeolocator.Current;
                try
                {
                    Position position = await locator.GetLastKnownLocationAsync();
                    if (position != null)
                    {
                        if (AppGlobalState.LastBDPostion != null)
                        {
                            AppGlobalState.LastBDPostion = null;
                        }
                        // Replaces the cached position with one built from this latitude and
                        // longitude. Any geolocator exception is swallowed, so the mode switch
                        // already started is unaffected.
                        AppGlobalState.LastBDPostion = new LastBDPostion(position.Latitude, position.Longitude);
                    }
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// 切换寻回
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void BtnTrackStatus_Clicked(object sender, EventArgs e)
        {
            AppGlobalState.pTimerDeviceStatus.Enabled = true;

            lblConnected.Text = "正在与设备通讯...";

            // Example: switching from "walk" sets G_LastState to "walk". Once DetectingSwitchTrack
            // stores "track", DetectingDeviceStatus sees the difference, shows the success text
            // and turns the status timer off. If the mode already was "track", it finds no
            // difference and does neither.
            G_LastState = AppGlobalState.CurrDeviceStatus;

            if (Preferences.Get("CurrDeviceGUID", "") != "")
            {
                AppGlobalState.CurrDeviceGUID = Guid.Parse(Preferences.Get("CurrDeviceGUID", ""));

                DeviceButtonStatus(false);
                tmrBattery.Stop();
                tmrBattery.Enabled = false;
                tmrSwitchTrack.Enabled = true;
                // DetectingSwitchTrack sends the command when this elapses and is the only handler
                // that reports the pet as lost.
                tmrSwitchTrack.Start();
            }
        }

        /// <summary>
        /// 点击寻回后弹出地图
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void BtnTrack_Clicked(object sender, EventArgs e)
        {
            // Opens the Tracks page modally whatever the current mode or connection state.
            await Navigation.PushModalAsync(new Tracks());
        }

        /// <summary>
        /// 断开按钮
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void btnDisconnect_Clicked(object sender, EventArgs e)
        {
            // Does nothing when no GUID is stored, even if a device object is still held in
            // AppGlobalState.
            if (Preferences.Get("CurrDeviceGUID", "") != "")
            {
                AppGlobalState.CurrDeviceGUID = Guid.Parse(Preferences.Get("CurrDeviceGUID", ""));

                try
                {
                    if (AppGlobalState.CurrDevice != null)
                    {
                        // Disconnects only when a device object exists; any exception from the
                        // disconnect is swallowed.
                        await BleUtils.DisconnectPegDogDevice(AppGlobalState.CurrDevice);
                    }
                }
                catch
                {
                }
                finally
                {
                    // Runs even if the disconnect threw. Because the switch handlers test
                    // DeviceConected, the next mode change connects again before sending its
                    // command.
                    AppGlobalState.DeviceConected = false;
                    tmrBattery.Enabled = false;
                }
            }
        }

        /// <summary>
        /// 探测电量
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void
            DetectingBattery(object sender, ElapsedEventArgs e)
        {
            // As a System.Timers.Timer Elapsed handler this starts on a pool thread. Stopping
            // first keeps the 500 ms interval from firing again while the awaited BLE calls run;
            // each path below either restarts the timer for another try or leaves it stopped.
            tmrBattery.Stop();
            Device.BeginInvokeOnMainThread(async () =>
           {
               // G_TryBatteryCount counts consecutive failed reads. Example: the tenth failure
               // makes it 10 and restarts the timer once more; that tick takes the else branch,
               // clears the labels, resets the count and ends the poll.
               if (G_TryBatteryCount < 10)
               {
                   try
                   {
                       var StrGuid = Preferences.Get("CurrDeviceGUID", "");
                       // Returning here leaves the timer stopped and the count unchanged, so the
                       // poll ends silently if the GUID preference has been cleared.
                       if (string.IsNullOrEmpty(StrGuid))
                       {
                           return;
                       }
                       AppGlobalState.CurrDeviceGUID = Guid.Parse(StrGuid);

                       // A missing device object is connected first. The state check below also
                       // reconnects a held device that is neither Connected nor Limited, for
                       // example one that dropped since the last read.
                       if (AppGlobalState.CurrDevice == null)
                       {
                           await BleUtils.ConnectPegDogDevice(AppGlobalState.CurrDeviceGUID);

                           AppGlobalState.DeviceConected = true;
                       }

                       if (AppGlobalState.CurrDevice.State != Plugin.BLE.Abstractions.DeviceState.Connected
                           && AppGlobalState.CurrDevice.State != Plugin.BLE.Abstractions.DeviceState.Limited)
                       {
                           await BleUtils.ConnectPegDogDevice(AppGlobalState.CurrDeviceGUID);
                           AppGlobalState.DeviceConected = true;
                       }


                       // The reading is not returned; it is read afterwards from
                       // BleUtils.CurrBATTERY as a string. A null or empty value counts as a
                       // failed try.
                       await BleUtils.GetBattery();


                       System.Threading.Thread.Sleep(100);

                       if (!string.IsNullOrEmpty(BleUtils.CurrBATTERY))
                       {
                           // CurrBATTERY must parse as an integer, or int.Parse throws and the
                           // catch counts a failure. For 5 or less the low-battery text and icon
                           // are shown. From 6 to 90 the label shows "NN%" with battery.png, and
                           // above 90 it uses battery_full.png; "73" shows "73%" with battery.png.
                           if (int.Parse(BleUtils.CurrBATTERY) <= 5)
                           {
                               lblBattery.Text = "电量不足";
                               btnBattery.Source = ImageSource.FromResource("ObroTia.Images.battery_low.png", typeof(Home).Assembly);
                               tmrBattery.Enabled = false;
                           }
                           else
                           {
                               lblBattery.Text = BleUtils.CurrBATTERY + "%";
                               if (int.Parse(BleUtils.CurrBATTERY) > 90)
                               {
                                   btnBattery.Source = ImageSource.FromResource("ObroTia.Images.battery_full.png", typeof(Home).Assembly);
                               }
                               if (int.Parse(BleUtils.CurrBATTERY) > 5
                                   && int.Parse(BleUtils.CurrBATTERY) <= 90)
                               {
                                   btnBattery.Source = ImageSource.FromResource("ObroTia.Images.battery.png", typeof(Home).Assembly);
                               }
                               tmrBattery.Enabled = false;
                           }

                           // A good read ends the poll with the timer stopped, re-enables the
                           // connect button and resets the failure count for the next poll.
                           btnConnect.IsEnabled = true;
                           G_TryBatteryCount = 0;
                       }
                       else
                       {
                           // No reading yet: count one failed try, keep the placeholder and poll
                           // again after the interval.
                           G_TryBatteryCount++;
                           lblBattery.Text = "获取中";
                           tmrBattery.Start();
                       }
                   }
                   catch (Exception)
                   {
                       // Any exception, connect failures included, counts as a try and clears
                       // DeviceConected, so the next switch handler reconnects before its command.
                       G_TryBatteryCount++;
                       AppGlobalState.DeviceConected = false;

                       lblBattery.Text = "获取中";

                       tmrBattery.Start();
                   }
               }
               else
               {
                   // Gives up: the labels are emptied, the timer is not restarted and the count is
                   // reset so a later connect click gets ten fresh tries.
                   AppGlobalState.DeviceConected = false;
                   lblConnected.Text = string.Empty;
                   lblBattery.Text = string.Empty;

                   G_TryBatteryCount = 0;
               }
           });
        }

        /// <summary>
        /// 侦测设备状态
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DetectingDeviceStatus(object sender, ElapsedEventArgs e)
        {
            // Repaints from the persisted "CurrDeviceStatus" preference, defaulting to "home" when
            // none is stored. The switch handlers write it only after the device accepts a
            // command.
            Device.BeginInvokeOnMainThread(() =>
            {

                string currState = Preferences.Get("CurrDeviceStatus", "home");

                switch (currState)
                {
                    case "home":
                        // Each mode case repaints like ShowDeviceStatus and also re-enables all
                        // four buttons, undoing the DeviceButtonStatus(false) call made by the
                        // click handlers.
                        btnHomeStatus.BackgroundColor = ColorConverters.FromHex("#627E93");
                        btnWalkStatus.BackgroundColor = Color.AliceBlue;
                        btnTrackStatus.BackgroundColor = Color.AliceBlue;
                        btnHomeStatus.TextColor = ColorConverters.FromHex("#FFFFFF");
                        btnWalkStatus.TextColor = Color.FromRgb(35, 75, 105);
                        btnTrackStatus.TextColor = Color.FromRgb(35, 75, 105);
                        btnHomeStatus.IsEnabled = true;
                        btnWalkStatus.IsEnabled = true;
                        btnTrackStatus.IsEnabled = true;
                        btnConnect.IsEnabled = true;

                        // The success text and turning off the status timer happen only when the
                        // stored mode differs from G_LastState. G_LastState then takes the new
                        // mode, so the message appears once per change.
                        if (G_LastState != "home")
                        {
                            lblConnected.Text = "状态切换成功";
                            G_LastState = "home";
                            AppGlobalState.pTimerDeviceStatus.Enabled = false;
                        }
                        // The label is made visible in every mode case, whether or not its text
                        // changed on this tick.
                        lblConnected.IsVisible = true;
                        break;
                    case "walk":
                        btnHomeStatus.BackgroundColor = Color.AliceBlue;
                        btnWalkStatus.BackgroundColor = ColorConverters.FromHex("#627E93");
                        btnTrackStatus.BackgroundColor = Color.AliceBlue;
                        btnHomeStatus.TextColor = Color.FromRgb(35, 75, 105);
                        btnWalkStatus.TextColor = ColorConverters.FromHex("#FFFFFF");
                        btnTrackStatus.TextColor = Color.FromRgb(35, 75, 105);
                        btnHomeStatus.IsEnabled = true;
                        btnWalkStatus.IsEnabled = true;
                        btnTrackStatus.IsEnabled = true;
                        btnConnect.IsEnabled = true;

                        if (G_LastState != "walk")
                        {
                            lblConnected.Text = "状态切换成功";
                            G_LastState = "walk";
                            AppGlobalState.pTimerDeviceStatus.Enabled = false;
                        }
                        lblConnected.IsVisible = true;
                        break;
                    case "track":
                        btnHomeStatus.BackgroundColor = Color.AliceBlue;
                        btnWalkStatus.BackgroundColor = Color.AliceBlue;
                        btnTrackStatus.BackgroundColor = ColorConverters.FromHex("#627E93");
                        btnHomeStatus.TextColor = Color.FromRgb(35, 75, 105);
                        btnWalkStatus.TextColor = Color.FromRgb(35, 75, 105);
                        btnTrackStatus.TextColor = ColorConverters.FromHex("#FFFFFF");
                        btnHomeStatus.IsEnabled = true;
                        btnWalkStatus.IsEnabled = true;
                        btnTrackStatus.IsEnabled = true;
                        btnConnect.IsEnabled = true;

                        if (G_LastState != "track")
                        {
                            lblConnected.Text = "状态切换成功";
                            G_LastState = "track";
                            AppGlobalState.pTimerDeviceStatus.Enabled = false;
                        }
                        lblConnected.IsVisible = true;
                        break;
                    // A "disconnect" value and any unrecognised stored value only hide the battery
                    // icon; the buttons keep their colours and enabled state.
                    case "disconnect":
                        btnBattery.IsVisible = false;
                        break;
                    default:
                        btnBattery.IsVisible = false;
                        break;
                }
            });
        }

        /// <summary>
        /// 切换失踪模式
        /// </summary>
        /// <param name="IsLost"></param>
        /// <returns></returns>
        private bool TogglePetLostState(bool IsLost)
        {
            // With no CurrPetID stored, an empty string is sent as PetID.
            var PetID = Preferences.Get("CurrPetID", "");
            JObject jsonParam = new JObject();

            jsonParam.Add("PetID", PetID);
            jsonParam.Add("IsLost", IsLost);

            JObject jsonResult = new JObject();
            try
            {
                // Any exception from the call is turned into a result holding only IsSuccess =
                // false, so callers see a failure instead of an exception.
                jsonResult = WebAPI.CallPostWebAPI("TogglePetLostState", "POST", jsonParam);
            }
            catch
            {
                jsonResult.RemoveAll();
                jsonResult.Add("IsSuccess", false);
            }

            // Only the IsSuccess flag is returned. On false the callers show an alert, but the
            // device mode they have just set stays in place.
            return (bool)jsonResult["IsSuccess"];
        }

        /// <summary>
        /// 切换回家
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void
            DetectingSwitchHome(object sender, ElapsedEventArgs e)
        {
            // Stop before starting the BLE work so each attempt runs once. The catch restarts the
            // timer for the next attempt, up to 10 tries.
            tmrSwitchHome.Stop();
            tmrSwitchHome.Enabled = false;

            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    // Connects only when the shared DeviceConected flag is false, using the GUID
                    // the click handler copied into AppGlobalState.CurrDeviceGUID.
                    if (!AppGlobalState.DeviceConected)
                    {
                        await BleUtils.ConnectPegDogDevice(AppGlobalState.CurrDeviceGUID);
                        AppGlobalState.DeviceConected = true;
                    }

                    // The mode is stored only after this command completes without throwing. The
                    // preference is written because DetectingDeviceStatus reads the preference,
                    // not AppGlobalState.
                    await BleUtils.SetDeviceStatusHomeLightOff();
                    AppGlobalState.CurrDeviceStatus = "home";
                    Preferences.Set("CurrDeviceStatus", "home");
                    ShowDeviceStatus("home");
                    // Home and walk clear the lost flag on the web service and track sets it. This
                    // only happens after the device has accepted the command; a failure is shown.
                    if (!this.TogglePetLostState(false))
                    {
                        await DisplayAlert("提示", "宠物的丢失状态未能更新到服务器，请稍后再试。", "知道了");
                    }

                    // A full success resets the retry count, so the next home switch starts with
                    // ten fresh tries.
                    G_TryHomeCount = 0;
                }
                catch (Exception ex)
                {
                    // Clearing the flag forces a reconnect on the next try. Example: failures one
                    // to nine restart the timer, and the tenth makes the count 10 and takes the
                    // else branch.
                    AppGlobalState.DeviceConected = false;
                    G_TryHomeCount++;
                    if (G_TryHomeCount < 10)
                    {
                        tmrSwitchHome.Start();
                    }
                    else
                    {
                        // Gives up after 10 failed tries: the buttons work again and the poll stops.
                        G_TryHomeCount = 0;
                        DeviceButtonStatus(true);
                        lblConnected.Text = "状态切换失败";
                        AppGlobalState.pTimerDeviceStatus.Enabled = false;
                    }
                }
            });
        }
        /// <summary>
        /// 切换遛狗
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void
            DetectingSwitchWalk(object sender, ElapsedEventArgs e)
        {
            // Stop before starting the BLE work so each attempt runs once. The catch restarts the
            // timer for the next attempt, up to 10 tries.
            tmrSwitchWalk.Stop();
            tmrSwitchWalk.Enabled = false;

            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {

                    // Same steps as DetectingSwitchHome, using the walk command and the walk retry
                    // count.
                    if (!AppGlobalState.DeviceConected)
                    {
                        await BleUtils.ConnectPegDogDevice(AppGlobalState.CurrDeviceGUID);
                        AppGlobalState.DeviceConected = true;
                    }

                    // The mode is stored and the lost flag cleared only after the walk command
                    // completes without throwing.
                    await BleUtils.SetDeviceStatusWalkLightOn();
                    AppGlobalState.CurrDeviceStatus = "walk";
                    Preferences.Set("CurrDeviceStatus", "walk");
                    ShowDeviceStatus("walk");
                    if (!this.TogglePetLostState(false))
                    {
                        await DisplayAlert("提示", "宠物的丢失状态未能更新到服务器，请稍后再试。", "知道了");
                    }

                    G_TryWalkCount = 0;
                }
                catch (Exception ex)
                {
                    // Clearing the flag forces a reconnect on the next try; after ten consecutive
                    // failures the else branch gives up.
                    AppGlobalState.DeviceConected = false;
                    G_TryWalkCount++;
                    if (G_TryWalkCount < 10)
                    {
                        tmrSwitchWalk.Start();
                    }
                    else
                    {
                        // Gives up after 10 failed tries: the buttons work again and the poll stops.
                        G_TryWalkCount = 0;
                        DeviceButtonStatus(true);
                        lblConnected.Text = "状态切换失败";
                        AppGlobalState.pTimerDeviceStatus.Enabled = false;
                    }
                }
            });
        }
        /// <summary>
        /// 切换寻回
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void
            DetectingSwitchTrack(object sender, ElapsedEventArgs e)
        {
            // Stop before starting the BLE work so each attempt runs once. The catch restarts the
            // timer for the next attempt, up to 10 tries.
            tmrSwitchTrack.Stop();
            tmrSwitchTrack.Enabled = false;

            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    // Same steps as DetectingSwitchHome, using the track command and the track
                    // retry count.
                    if (!AppGlobalState.DeviceConected)
                    {
                        await BleUtils.ConnectPegDogDevice(AppGlobalState.CurrDeviceGUID);
                        AppGlobalState.DeviceConected = true;
                    }

                    // Only a completed track command stores "track" and reports the pet as lost,
                    // so a failed switch leaves the server's lost flag unchanged.
                    await BleUtils.SetDeviceStatusTrackLightOn();
                    AppGlobalState.CurrDeviceStatus = "track";
                    Preferences.Set("CurrDeviceStatus", "track");
                    ShowDeviceStatus("track");
                    if (!this.TogglePetLostState(true))
                    {
                        await DisplayAlert("提示", "宠物的丢失状态未能更新到服务器，请稍后再试。", "知道了");
                    }

                    G_TryTrackCount = 0;
                }
                catch (Exception ex)
                {
                    // Clearing the flag forces a reconnect on the next try; the count resets only
                    // on success or when giving up.
                    AppGlobalState.DeviceConected = false;
                    G_TryTrackCount++;
                    if (G_TryTrackCount < 10)
                    {
                        tmrSwitchTrack.Start();
                    }
                    else
                    {
                        // Gives up after 10 failed tries: the buttons work again and the poll stops.
                        G_TryTrackCount = 0;
                        DeviceButtonStatus(true);
                        lblConnected.Text = "状态切换失败";
                        AppGlobalState.pTimerDeviceStatus.Enabled = false;
                    }
                }
            });
        }

        private async void lvPetEncycList_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            // The list's items must be Models.PetEncycModel for item to be non-null. The selection
            // reaches EncycDetail only through AppGlobalState.CurrEncycID, since the page is
            // created without arguments.
            var item = e.Item as Models.PetEncycModel;
            AppGlobalState.CurrEncycID = item.EncycID;
            await Navigation.PushModalAsync(new EncycDetail());
        }

        private async void Goods1_Clicked(object sender, EventArgs e)
        {
            // Each goods button holds its target address in CommandParameter. A value that is not
            // a string becomes null, which OpenGoodsDetail treats as blank.
            var url = Goods1.CommandParameter as string;
            OpenGoodsDetail(url);
        }

        private async void Goods2_Clicked(object sender, EventArgs e)
        {
            var url = Goods2.CommandParameter as string;
            // Same as Goods1, using this button's own CommandParameter.
            OpenGoodsDetail(url);
        }


        private async void Goods3_Clicked(object sender, EventArgs e)
        {
            var url = Goods3.CommandParameter as string;
            OpenGoodsDetail(url);
        }

        private async void Goods4_Clicked(object sender, EventArgs e)
        {
            var url = Goods4.CommandParameter as string;
            OpenGoodsDetail(url);
        }


        private async void Goods5_Clicked(object sender, EventArgs e)
        {
            var url = Goods5.CommandParameter as string;
            OpenGoodsDetail(url);
        }


        private async void Goods6_Clicked(object sender, EventArgs e)
        {
            var url = Goods6.CommandParameter as string;
            OpenGoodsDetail(url);
        }

        private async void Goods7_Clicked(object sender, EventArgs e)
        {
            var url = Goods7.CommandParameter as string;
            OpenGoodsDetail(url);
        }

        private async void Goods8_Clicked(object sender, EventArgs e)
        {
            var url = Goods8.CommandParameter as string;
            OpenGoodsDetail(url);
        }

        private async void OpenGoodsDetail(string H5Url)
        {
            // The address is stored before the check, so a blank one still overwrites the previous
            // CurrGoodsH5URL. GoodsDetail gets no argument and is opened only for a non-blank
            // address.
            AppGlobalState.CurrGoodsH5URL = H5Url;
            if (string.IsNullOrWhiteSpace(AppGlobalState.CurrGoodsH5URL))
            {
                return;
            }

            await Navigation.PushModalAsync(new GoodsDetail());
        }

        private async void btnMorePetEncyc_Clicked(object sender, EventArgs e)
        {
            // PageUtils builds the full encyclopedia page, which is opened modally like the other
            // detail pages here.
            await Navigation.PushModalAsync(PageUtils.GetPage_AllPetEncyc());
        }
    }
}
