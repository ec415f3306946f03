/*
 * Shows the walk map for the logged-in phone number in a web view and feeds it with the phone's
 * location. After login, LoadMyMapInfo or the "LoadMyMapInfo" message loads the map page and
 * starts the geolocator at the rate set by LowPowerMode. The same path attaches handlers to the
 * shared global map timer, trace timer and Bluetooth adapter. Each accepted fix is posted as the
 * user's position and, while the device status is "walk", as the pet's position and an occasional
 * track point. The map timer polls for another user viewing the map and opens their profile; the
 * trace timer, armed by the trace button, switches the status to "track" once the device reports
 * after the request.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Plugin.BLE;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Xamarin.Forms;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using System.Timers;
using ObroTia.Global;
using Xamarin.Essentials;
using Plugin.Permissions.Abstractions;
using ObroTia.Utils;
using Newtonsoft.Json.Linq;

namespace ObroTia.Views
{
	[Xamarin.Forms.Xaml.XamlCompilation(Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
	public partial class PetMap : ContentPage
	{
		public ObservableCollection<Position> Positions { get; } = new ObservableCollection<Position>();
		/// <summary>
		/// Phone number of the current map user, rewritten on each map load and on every accepted
		/// position fix.
		/// </summary>
		string G_PhoneNumber = string.Empty;

		/// <summary>
		/// Moment the trace SMS was sent successfully; DetectingTraceMode treats device updates at
		/// or after this time as proof that tracking mode is on.
		/// </summary>
		DateTime G_TraceStartTime = DateTime.MinValue;

		string G_LastPetGeoPos = string.Empty;
		/// <summary>
		/// Baidu-style longitude of the last written track point, stored as the string that was
		/// posted.
		/// </summary>
		string G_LastBDLongitude = string.Empty;
		string G_LastBDLatitude = string.Empty;
		/// <summary>
		/// Sets the initial stealth controls from the global flag, then loads the map now if
		/// already logged in, or later through the login message.
		/// </summary>
		public PetMap()
		{
            InitializeComponent();

			// Starts with the "show" icon; LoadMyMapInfo replaces it once the server's stealth
			// state is known.
			btnStealth.Source = ImageSource.FromResource("ObroTia.Images.show.png");
			gridStealthTipsBox.IsVisible = AppGlobalState.StealthOnMap;

            // Without a network the no-network page is opened once, and the page is built on.
            if (!ObroTia.Utils.NetworkUtils.IsNetworkAvailable()) { _ = OpenPageNoNetwork(); }

			// When not logged in, no map is loaded until the login's "LoadMyMapInfo" below.
			if (Preferences.Get("UserLogin", false)) LoadMyMapInfo();

			// This handler repeats LoadMyMapInfo for a login that happens after the page is built.
			// Each run detaches its Elapsed and DeviceConnectionLost handlers before adding them, so
			// the shared global objects hold one of each.
			MessagingCenter.Subscribe<UserLogin>(this, "LoadMyMapInfo", async (sender) => {
				string strPhoneNumber = Preferences.Get("LoginUser_PhoneNumber", "");
				
				// Unlike LoadMyMapInfo, no fallback number is used here, so an empty stored number
				// loads the map with an empty PhoneNumber.
				G_PhoneNumber = strPhoneNumber;
				string MapUrl = App.WebURL + "PetWalkMap.aspx?PhoneNumber=" + strPhoneNumber + "&V=" + DateTime.Now.Ticks.ToString();
				webView.Source = MapUrl;

				// 启动定位
				if (Preferences.Get("LowPowerMode", false))
				{
					await StartPosition_LowPowerMode();
				}
				else
				{
					await StartPosition_HighRateMode();
				}
				// 监听蓝牙连接是否断开
				AppGlobalState.BleAdapter.DeviceConnectionLost -= BleAdapter_DeviceConnectionLost;
				AppGlobalState.BleAdapter.DeviceConnectionLost += BleAdapter_DeviceConnectionLost;

				AppGlobalState.pTimerMap.Elapsed -= DetectingViewUser;
				AppGlobalState.pTimerMap.Elapsed += new System.Timers.ElapsedEventHandler(DetectingViewUser);
				AppGlobalState.pTimerMap.AutoReset = true;
				AppGlobalState.pTimerMap.Enabled = true;

				// The trace timer is kept off here; only a successful trace request in
				// BtnTrace_Clicked enables it.
				AppGlobalState.pTimerTraceMode.Enabled = false;
				AppGlobalState.pTimerTraceMode.Elapsed -= DetectingTraceMode;
				AppGlobalState.pTimerTraceMode.Elapsed += new System.Timers.ElapsedEventHandler(DetectingTraceMode);
				AppGlobalState.CurrPetGUID = Guid.Parse(Preferences.Get("CurrPetID", Guid.Empty.ToString()));
				JObject jsonResult = WebAPI.CallGetWebAPI("GetPet", "?PetID=" + AppGlobalState.CurrPetGUID.ToString(), "GET");
				// A missing or non-boolean "Stealthy" value throws on the cast and is caught, so
				// the page falls back to the non-stealth state.
				bool bStealthy = false;
				try
				{
					bStealthy = (bool)jsonResult["Stealthy"];
				}
				catch { }
				if (bStealthy)
				{
					AppGlobalState.StealthOnMap = true;
					gridStealthTipsBox.IsVisible = true;
					btnStealth.Source = ImageSource.FromResource("ObroTia.Images.hide.png");
				}
				else
				{
					AppGlobalState.StealthOnMap = false;
					gridStealthTipsBox.IsVisible = false;
					btnStealth.Source = ImageSource.FromResource("ObroTia.Images.show.png");
				}
			});
			// The locator is stopped (and its handlers detached) first, so the Start methods listen
			// again at the new interval and attach the handlers once.
			MessagingCenter.Subscribe<SettingPositionFrequency>(this, "PositionFrequencyChanged", async (sender) => {
				// StopPosition only detaches handlers when the locator is listening, so the
				// explicit detaches below also cover a locator that was already stopped.
				await StopPosition();
				if (Preferences.Get("LowPowerMode", false))
				{
					CrossGeolocator.Current.PositionChanged -= CrossGeolocator_PositionChanged;
					CrossGeolocator.Current.PositionError -= CrossGeolocator_PositionError;
					await StartPosition_LowPowerMode();
				}
				else
				{
					CrossGeolocator.Current.PositionChanged -= CrossGeolocator_PositionChanged;
					CrossGeolocator.Current.PositionError -= CrossGeolocator_PositionError;
					await StartPosition_HighRateMode();
				}
			});
		}
		protected override void OnAppearing()
		{
			base.OnAppearing();
		
			// Resumes polling for viewers, which DetectingViewUser pauses when it opens a user
			// profile.
			AppGlobalState.pTimerMap.Enabled = true;
		}
		private async Task OpenPageNoNetwork()
		{
			// The global counter lets this page push at most one NoNetwork modal for as long as
			// the counter stays at or above 1.
			if (AppGlobalState.NoNetworkPageOpenNum < 1)
			{
				AppGlobalState.NoNetworkPageOpenNum++;
				await Navigation.PushModalAsync(new NoNetwork());
			}
		}
		/// <summary>
		/// Runs on a timer thread; the web call and navigation are sent to the main thread because
		/// they touch the UI.
		/// </summary>
		private void DetectingViewUser(object sender, ElapsedEventArgs e)
		{
			string PhoneNumber = Preferences.Get("LoginUser_PhoneNumber", "");
			Device.BeginInvokeOnMainThread(async () => {
				string param = "?phoneNumber=" + PhoneNumber;
				var jsonResult = WebAPI.CallGetWebAPI("GetCurrentViewUserID", param, "GET");
				// A profile opens only when the server returns a real viewer ID and no user page
				// has been opened yet; the ID is passed to UserInfo through preferences.
				if (jsonResult["CurrentViewUserID"].ToString() != ""
					&& jsonResult["CurrentViewUserID"].ToString() !=  "00000000-0000-0000-0000-000000000000"
					&& AppGlobalState.UserPageOpenNum < 1)
				{
					Preferences.Set("CurrViewUserID", jsonResult["CurrentViewUserID"].ToString());
					// Polling stops while the profile is shown, so the same viewer does not
					// trigger repeated pushes.
					AppGlobalState.pTimerMap.Enabled = false;
					AppGlobalState.UserPageOpenNum++;
					await Navigation.PushModalAsync(new UserInfo());
				}
			});
		}

		/// <summary>
		/// Disabling the timer first means each time BtnTrace_Clicked enables it, at most one
		/// device check is made.
		/// </summary>
		private void DetectingTraceMode(object sender, ElapsedEventArgs e)
		{
			AppGlobalState.pTimerTraceMode.Enabled = false;

			var deviceIMEI = Preferences.Get("CurrDeviceIMEI", "");
			string param = "?IMEI=" + deviceIMEI;
			var jsonResult = WebAPI.CallGetWebAPI("GetDeviceByIMEI", param, "GET");
			string strLastUpdateTime = jsonResult["LastUpdateTime"].ToString();
			DateTime dtLastUpdateTime = DateTime.MinValue;
			// If the device time cannot be parsed, the status is left unchanged; a device updated
			// at 10:05 after a request at 10:04 becomes "track".
			if (DateTime.TryParse(strLastUpdateTime, out dtLastUpdateTime))
			{
				if (dtLastUpdateTime >= G_TraceStartTime)
				{
					AppGlobalState.CurrDeviceStatus = "track";
					Preferences.Set("CurrDeviceStatus", "track");
				}
			}
		}
		/// <summary>
		/// Loads the map page, starts location updates, then wires the shared timers and Bluetooth
		/// handler and reads the pet's stealth flag from the server.
		/// </summary>
		private async void LoadMyMapInfo()
		{
			string strPhoneNumber = Preferences.Get("LoginUser_PhoneNumber", "");
			// Without a stored number, a fixed fallback number is used so the map page still
			// loads.
			if (strPhoneNumber == "")
			{
				strPhoneNumber = "13000000000";
			}

			G_PhoneNumber = strPhoneNumber;
			// The "V" ticks value makes every map URL different, so the web view fetches a fresh
			// page.
			string MapUrl = App.WebURL + "PetWalkMap.aspx?PhoneNumber=" + G_PhoneNumber + "&V=" + DateTime.Now.Ticks.ToString();
			webView.Source = MapUrl;

			// 启动定位
			if (Preferences.Get("LowPowerMode", false))
			{
				await StartPosition_LowPowerMode();
			}
			else
			{
				await StartPosition_HighRateMode();
			}
			// 监听蓝牙连接是否断开


			AppGlobalState.BleAdapter.DeviceConnectionLost += BleAdapter_DeviceConnectionLost;

            // 启动定时器，检测其他用户相关信息
            // 其他正在查看宠物所在地图的用户
            AppGlobalState.pTimerMap.AutoReset = true;
            AppGlobalState.pTimerMap.Elapsed += new System.Timers.ElapsedEventHandler(DetectingViewUser);
			AppGlobalState.pTimerMap.AutoReset = true;
			AppGlobalState.pTimerMap.Enabled = true;
			// Enabled is already true, so Start adds nothing further here.
			AppGlobalState.pTimerMap.Start();

			AppGlobalState.pTimerTraceMode.Enabled = false;
			AppGlobalState.pTimerTraceMode.Elapsed += new System.Timers.ElapsedEventHandler(DetectingTraceMode);
			AppGlobalState.CurrPetGUID = Guid.Parse(Preferences.Get("CurrPetID", Guid.Empty.ToString()));
			JObject jsonResult = WebAPI.CallGetWebAPI("GetPet", "?PetID=" + AppGlobalState.CurrPetGUID.ToString(), "GET");
			bool bStealthy = false;
            try
			{
				bStealthy = (bool)jsonResult["Stealthy"];
			}
			catch { }
			if (bStealthy)
			{
				AppGlobalState.StealthOnMap = true;
				gridStealthTipsBox.IsVisible = true;
				btnStealth.Source = ImageSource.FromResource("ObroTia.Images.hide.png");
			}
			else
			{
				AppGlobalState.StealthOnMap = false;
				gridStealthTipsBox.IsVisible = false;
				btnStealth.Source = ImageSource.FromResource("ObroTia.Images.show.png");
			}
		}

		/// <summary>
		/// Sends the opposite of the current stealth flag; the icon, tips box and global flag
		/// change only when the server reports IsSuccess.
		/// </summary>
		private void BtnStealth_Clicked(object sender, EventArgs e)
		{
            var PetId =Preferences.Get("CurrPetID", Guid.Empty.ToString());
			JObject petJson = new JObject();
			petJson.Add("PetID", PetId);
			if (AppGlobalState.StealthOnMap == false)
			{
				petJson.Add("Stealthy", true);
				var jsonResult = WebAPI.CallPostWebAPI("TogglePetStealthyState", "POST", petJson);
				if ((bool)jsonResult["IsSuccess"])
				{
					AppGlobalState.StealthOnMap = true;
					gridStealthTipsBox.IsVisible = true;
					btnStealth.Source = ImageSource.FromResource("ObroTia.Images.hide.png");
				}
			}
			else
			{
				petJson.Add("Stealthy", false);
				var jsonResult = WebAPI.CallPostWebAPI("TogglePetStealthyState", "POST", petJson);
				if ((bool)jsonResult["IsSuccess"])
				{
					AppGlobalState.StealthOnMap = false;
					gridStealthTipsBox.IsVisible = false;
					btnStealth.Source = ImageSource.FromResource("ObroTia.Images.show.png");
				}
			}

		}
		private void CrossGeolocator_PositionChanged(object sender, PositionEventArgs e)
		{
            // Fixes with a reported accuracy of 30 or more are dropped; for example, 12 is used
            // and 45 is ignored, and the GPS tip stays as it was.
            if (e.Position.Accuracy >= 30)
            {

                return;
            }
			gridPositionTipsBox.IsVisible = false;

			//更新用户的坐标数据
			string PhoneNumber = "";
			// Logged-out users post nothing; the method returns before any web call.
			if (Preferences.Get("UserLogin", false))
			{
				string strPhoneNumber = Preferences.Get("LoginUser_PhoneNumber", "");
				G_PhoneNumber = strPhoneNumber;
				PhoneNumber = strPhoneNumber;
			}
			else
			{
				return;
			}

			// The global anchor for track distances is created on the first fix and replaced once
			// it is more than 25 seconds old, so a stale anchor cannot block new points.
			if (AppGlobalState.LastBDPostion == null)
			{
				AppGlobalState.LastBDPostion = new LastBDPostion(e.Position.Latitude,e.Position.Longitude);
            }
			if (AppGlobalState.LastBDPostion.PostionTime.AddSeconds(25) < DateTime.Now)
			{
				AppGlobalState.LastBDPostion = new LastBDPostion(e.Position.Latitude, e.Position.Longitude);
            }

			string BDLongitude = string.Empty;
			string BDLatitude = string.Empty;
            // The converted pair has latitude at index 0 and longitude at index 1; every value
            // sent to the server below uses this converted pair.
            var BDPostion = ObroTia.Utils.GpsToBaidu.wgs2bd(e.Position.Latitude, e.Position.Longitude);
            BDLongitude = BDPostion[1].ToString();
            BDLatitude = BDPostion[0].ToString();


            JObject jsonParam = new JObject();
            jsonParam.Add("PhoneNumber", PhoneNumber);
            jsonParam.Add("CurrentGeoPos", BDLongitude + "|" + BDLatitude);
			// The user's own position is posted on every accepted fix; pet updates follow only
			// when a current pet ID is stored.
			var jsonResult = WebAPI.CallPostWebAPI("UpdateUserGeoPos", "POST", jsonParam);
			if (Preferences.Get("CurrPetID", "") == "") return;

            //如果宠物正在行走状态，则位置会上传到数据库（已经打开地图界面才会上传，如果app完全退出是不会上传的）
            if (Preferences.Get("CurrDeviceStatus", "") == "walk")
			{
				var PetId = Preferences.Get("CurrPetID", "");

				//1.更新宠物的坐标数据
				JObject jsonPetParam = new JObject();
				jsonPetParam.Add("PetID", PetId);
				jsonPetParam.Add("CurrentGeoPos", BDLongitude + "|" + BDLatitude);
				jsonResult = WebAPI.CallPostWebAPI("UpdatePetGeoPos", "POST", jsonPetParam);

				//2.判断是否写入宠物轨迹，移动8到50米时写一次库
				double dbDistince = 0.0;
                // The distance is measured from the anchor's converted coordinates to this fix's
                // converted coordinates.
                dbDistince = ObroTia.Utils.MapUtils.GetShortDistance(  double.Parse(AppGlobalState.LastBDPostion.BDLongitude), double.Parse(AppGlobalState.LastBDPostion.BDLatitude), double.Parse(BDLongitude), double.Parse(BDLatitude));
                // Only moves of 8 to 50 units write a track point and reset the anchor: 5 leaves
                // the anchor for a later fix, 20 writes, and 60 is skipped until the 25-second
                // reset moves the anchor.
                if ((dbDistince >=8)&&(dbDistince<=50))
				{
					G_LastBDLongitude = BDLongitude;
					G_LastBDLatitude = BDLatitude;
					AppGlobalState.LastBDPostion = new LastBDPostion(e.Position.Latitude, e.Position.Longitude);


                    string IMEI = Preferences.Get("CurrDeviceIMEI", "");
                    JObject jsonParam2 = new JObject();
                    jsonParam2.Add("PetID", PetId);
                    jsonParam2.Add("Longitude", BDLongitude);
                    jsonParam2.Add("Latitude", BDLatitude);
                    jsonParam2.Add("DeviceIMEI", IMEI);
                    jsonResult = WebAPI.CallPostWebAPI("HistoryTrackPoint", "POST", jsonParam2);
                }
            }
		}
		private void CrossGeolocator_PositionError(object sender, PositionErrorEventArgs e)
		{
			//显示GPS信号不好的提示框
			gridPositionTipsBox.IsVisible = true;
		}

		/// <summary>
		/// Returns false when location permission is missing or the locator is already listening;
		/// handlers are attached only when listening starts, which keeps them single.
		/// </summary>
		private async Task<bool> StartPosition_LowPowerMode()
		{
			//启动定位
			bool bStarted = false;

			if (!await PermissionsUtils.CheckPermissions(Permission.Location)) 
				return bStarted;

			var locator = CrossGeolocator.Current;
			locator.DesiredAccuracy = 3;
			if (!locator.IsListening)
			{
				// Low-power mode asks for updates at least 10 seconds and 15 metres apart, without
				// heading or background updates.
				bStarted = await locator.StartListeningAsync(TimeSpan.FromSeconds(10), 15, false, new ListenerSettings
				{
					ActivityType = ActivityType.Fitness,
					AllowBackgroundUpdates = false,
					DeferLocationUpdates = false,
					DeferralDistanceMeters = 10,
					DeferralTime = TimeSpan.FromSeconds(60),
					ListenForSignificantChanges = false,
					PauseLocationUpdatesAutomatically = true
				});
				CrossGeolocator.Current.PositionChanged += CrossGeolocator_PositionChanged;
				CrossGeolocator.Current.PositionError += CrossGeolocator_PositionError;
			}
			return bStarted;
		}
		private async Task<bool> StartPosition_HighRateMode()
		{
			//启动定位
			bool bStarted = false;

			if (!await PermissionsUtils.CheckPermissions(Permission.Location))
				return bStarted;

			var locator = CrossGeolocator.Current;
			locator.DesiredAccuracy = 3;
			if (!locator.IsListening)
			{
				// High-rate mode uses a 5-second, 10-metre spacing; the other settings match
				// low-power mode.
				bStarted = await locator.StartListeningAsync(TimeSpan.FromSeconds(5), 10, false, new ListenerSettings
				{
					ActivityType = ActivityType.Fitness,
					AllowBackgroundUpdates = false,
					DeferLocationUpdates = false,
					DeferralDistanceMeters = 10,
					DeferralTime = TimeSpan.FromSeconds(60),
					ListenForSignificantChanges = false,
					PauseLocationUpdatesAutomatically = true
				});
				CrossGeolocator.Current.PositionChanged += CrossGeolocator_PositionChanged;
				CrossGeolocator.Current.PositionError += CrossGeolocator_PositionError;
			}
			return bStarted;
		}
		/// <summary>
		/// Returns false and leaves handlers in place when the locator is not listening.
		/// </summary>
		private async Task<bool> StopPosition()
		{
			//停止定位
			bool bStoped = false;
			var loc = CrossGeolocator.Current;
			if (loc.IsListening)
			{
				bStoped = await loc.StopListeningAsync();
				CrossGeolocator.Current.PositionChanged -= CrossGeolocator_PositionChanged;
				CrossGeolocator.Current.PositionError -= CrossGeolocator_PositionError;
			}


			return bStoped;
		}

		private void BtnRefreshGeoPosition_Clicked(object sender, EventArgs e)
		{
			// 重新加载网页
			string phoneNumber = Preferences.Get("LoginUser_PhoneNumber", "00000000000");
			string MapUrl = App.WebURL + "PetWalkMap.aspx?PhoneNumber=" + phoneNumber + "&V=" + DateTime.Now.Ticks.ToString();

			webView.Source = MapUrl;
			// Reload follows the new Source so the page refreshes even if the web view keeps the
			// old one.
			webView.Reload();
		}

		private async void BleAdapter_DeviceConnectionLost(object sender, DeviceErrorEventArgs e)
		{
            // Only the global connection flag is cleared; the map keeps running.
            AppGlobalState.DeviceConected = false;
		}

		private async void BtnSearchUser_Clicked(object sender, EventArgs e)
		{
			await Navigation.PushModalAsync(new SearchUser());
		}

		private async void BtnSearchGroup_Clicked(object sender, EventArgs e)
		{
			await Navigation.PushModalAsync(new GroupList());
		}
        /// <summary>
        /// Without a pet the alert ends the flow; without a device the user may only mark the pet
        /// lost; with a device the pet is marked lost and an SMS is sent before TracePet opens.
        /// </summary>
        private async void BtnTrace_Clicked(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(Preferences.Get("CurrPetID", "")))
            {
                await DisplayAlert("提示", "您当前还没有设为活跃的宠物，追踪功能无法使用。", "知道了");
                return;
            }
            if (string.IsNullOrEmpty(Preferences.Get("CurrDeviceIMEI", "")))
            {
                if (await DisplayAlert("提示", "由于没有绑定定位器设备，您暂时无法使用完整的追踪功能。不过您可以将当前宠物设为丢失状态，便于其他用户能够识别并协助您找回。需要这么做吗？", "设为丢失", "算了"))
                {
                    if (TogglePetLostState(true))
                    {
                        await DisplayAlert("提示", "已将当前活跃宠物设为丢失。", "知道了");
                    }
                }
            }
            else
            {
                // The result is not checked on this path, so TracePet opens even if marking lost
                // fails.
                TogglePetLostState(true);
                var deviceIMEI = Preferences.Get("CurrDeviceIMEI", "");
                string param = "?IMEI=" + deviceIMEI;
                var jsonResult = WebAPI.CallGetWebAPI("GetDeviceSimNum", param, "GET");
                string strSimNum = jsonResult["SimNum"].ToString();
                // "NoSimNum" means the device has no SIM number on record, so no SMS is sent and
                // the trace timer stays off.
                if (strSimNum != "NoSimNum")
                {
                    param = "?SimNum=" + strSimNum;
                    jsonResult = WebAPI.CallGetWebAPI("GetIotNumBySimNum", param, "GET");

                    JObject jsonParam = new JObject();
                    jsonParam.Add("MsgContent", "hello");
                    jsonParam.Add("NumSendTo", jsonResult["IotNum"].ToString());
                    jsonResult = WebAPI.CallPostWebAPI("SendMsgToDevice", "POST", jsonParam);
                    if ((bool)jsonResult["IsSuccess"])
                    {
                        // The start time is recorded before the timer is enabled, so the first
                        // check compares against this request.
                        G_TraceStartTime = DateTime.Now;
                        AppGlobalState.pTimerTraceMode.Enabled = true;
                        await DisplayAlert("提示", "已发送短信请求，定位器在收到短信后会切换到追踪模式。期间可能会遇到因定位器所处地理位置不佳而出现接收不到短信的情况，望知悉。", "知道了");
                    }
                }
                
                // TracePet opens whether or not the SMS was sent.
                await Navigation.PushModalAsync(new TracePet());
            }
        }

        /// <summary>
        /// Posts the lost flag for the current pet and returns the server's IsSuccess; a failing
        /// web call is turned into a false result instead of an exception.
        /// </summary>
        bool TogglePetLostState(bool IsLost)
        {
            string CurrPetID = Preferences.Get("CurrPetID", "");
            JObject jsonParam = new JObject();
            jsonParam.Add("PetID", CurrPetID);
            jsonParam.Add("IsLost", IsLost);
            var jsonResult = new JObject();
            try
            {
                jsonResult = WebAPI.CallPostWebAPI("TogglePetLostState", "POST", jsonParam);
            }
            catch
            {
                jsonResult.RemoveAll();
                jsonResult.Add("IsSuccess", false);
            }
            return (bool)jsonResult["IsSuccess"];
        }


    }
}
