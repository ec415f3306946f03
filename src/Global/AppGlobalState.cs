/*
 * Holds app-wide mutable state shared across pages: view data collections, page instances, the
 * Bluetooth LE connection, API authorization strings, load flags and delay timers. Every member is
 * public and static, so any page or service can read or overwrite it, and values persist until
 * code resets them or the process ends. The timers are only created here with intervals and are
 * left stopped, so their users must attach Elapsed handlers and start them. System.Timers.Timer
 * raises Elapsed on a thread-pool thread, so handlers that touch UI must marshal to the main
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Timers;
using Plugin.BLE;
using Plugin.BLE.Abstractions.Contracts;
using ObroTia.Models;
using ObroTia.Views;
using Xamarin.Forms;

namespace ObroTia.Global
{
    public static class AppGlobalState
    {
        /// <summary>
        /// These collections have no initializer and stay null until assigned, so callers must
        /// assign them before adding items.
        /// </summary>
        public static ObservableCollection<MomentsModel> MomentsModelList { get; set; }
        public static ObservableCollection<MomentsModel> DiscoveryMomentsModelList { get; set; }
        public static ObservableCollection<MsgModel> MsgModelList { get; set; }
        public static ObservableCollection<PetEncycModel> PetEncycModelList { get; set; }
        public static ObservableCollection<GoodsModel> GoodsModelList { get; set; }

        public static bool StealthOnMap = false;
        public static int TrackerMode = 0;
        public static bool DetectingTalkToNum = true;
        public static string SelToID = string.Empty;

        /// <summary>
        /// Each page reference is null until assigned, so callers must null-check before using one.
        /// </summary>
        public static MainPage Page_MainPage = null;
        public static Home Page_Home = null;
        public static AllMsg Page_AllMsg = null;
        public static PetMap Page_PetMap = null;
        public static FriendsCircle Page_FriendsCircle = null;
        public static Setting Page_Setting = null;

        public static string ChatMyPhoneNum = string.Empty;
        public static string ChatOtherPhoneNum = string.Empty;

        /// <summary>
        /// The interval is 500 ms, giving two ticks per second once the timer is started.
        /// </summary>
        public static Timer pTimerMap = new Timer(500);
        public static Timer pTimerMsg = new Timer(500);
        public static Timer pTimerNewGroupAdded = new Timer(500);
        public static Timer pTimerNewVaccinumAdded = new Timer(500);
        public static Timer pTimerNewWalkPetAdded = new Timer(500);
        public static Timer pTimerNewMomentsAdded = new Timer(500);
        /// <summary>
        /// At 2000 ms this timer ticks at a quarter of the rate of the 500 ms timers.
        /// </summary>
        public static Timer pTimerTraceMode = new Timer(2000);
        /// <summary>
        /// These counters start at zero.
        /// </summary>
        public static int ChatPageOpenNum = 0;
        public static int UserPageOpenNum = 0;
        public static int NoNetworkPageOpenNum = 0;

        /// <summary>
        /// Both are read from CrossBluetoothLE.Current during static initialization, before the
        /// class's members are first used.
        /// </summary>
        public static IBluetoothLE BLE = CrossBluetoothLE.Current;
        public static IAdapter BleAdapter = CrossBluetoothLE.Current.Adapter;
        /// <summary>
        /// Stays null until code stores a device, and DeviceConected is a separate flag that this
        /// class never keeps in step with it.
        /// </summary>
        public static IDevice CurrDevice = null;
        public static Guid CurrPetGUID = Guid.Empty;
        public static Guid CurrDeviceGUID = Guid.Empty;
        public static string CurrDeviceIMEI = string.Empty;
        /// <summary>
        /// Starts as "home" until code assigns another status.
        /// </summary>
        public static string CurrDeviceStatus = "home";
        public static bool DeviceConected = false;
        public static bool NetworkConected = false;
        /// <summary>
        /// Starts as an empty list rather than null, so it can be enumerated or added to at once.
        /// </summary>
        public static List<IDevice> PetDogDeviceList = new List<IDevice>();
        public static IService Service = null;
        public static ICharacteristic CharacteristicWrite = null;
        public static ICharacteristic CharacteristicNotify = null;
        /// <summary>
        /// Null until notification data is stored, so readers must check before indexing.
        /// </summary>
        public static byte[] BytesNotify = null;
        public static List<ICharacteristic> CharacteristicNotifyList = new List<ICharacteristic>();

        /// <summary>
        /// Empty until assigned, so requests built from it before then carry an empty value.
        /// </summary>
        public static string PetDogAPI_Authorization_Server = string.Empty;
        public static string PetDogAPI_Authorization_App = "YOUR_APP_AUTHORIZATION_KEY";
        public static string PetDogAPI_Authorization_User = string.Empty;

        /// <summary>
        /// All load flags start false.
        /// </summary>
        public static bool FriendCircleLoaded = false;
        public static bool DiscoveryLoaded = false;
        public static bool RemarkListLoaded = false;
        public static bool NewVaccinumLoaded = false;
        public static bool NewWalkPetLoaded = false;

        public static bool DeviceLightAlwaysOn = false;

        public static string CurrEditTIMGroupID = string.Empty;

        public static string VerifyCode = string.Empty;
        // The number VerifyCode was sent to: the code holds only for that number.
        public static string VerifyPhoneNumber = string.Empty;

        public static string CurrMomentsID = string.Empty;

        public static string CurrEncycID = string.Empty;

        public static string CurrGoodsH5URL = string.Empty;

        public static string CurrRequestFriendMsgID = string.Empty;

        public static PetInfoModel NewPetInfo = null;

        public static string CurrUserGender = string.Empty;

        /// <summary>
        /// At 200 ms this is the shortest interval of the delay timers.
        /// </summary>
        public static Timer pTimerForLoadMsgListDelay = new Timer(200);

        /// <summary>
        /// Null until a picture stream is assigned.
        /// </summary>
        public static StreamContent G_UserHeadPicStream = null;

        /// <summary>
        /// The 1500 ms interval gives the longest delay of the load timers.
        /// </summary>
        public static Timer pTimerForLoadHomeInfoDelay = new Timer(1500);

        public static StreamContent G_PetHeadPicStream = null;

        public static Timer pTimerForLoadFriendMomentsDelay = new Timer(500);

        public static Timer pTimerForLoadDiscoveryMomentsDelay = new Timer(500);

        public static Timer pTimerForLoadC2CMsgListDelay = new Timer(500);

        public static Timer pTimerForLoadFriendRequestListDelay = new Timer(500);

        public static Timer pTimerForLoadRemarkListDelay = new Timer(500);

        public static Timer pTimerDeviceStatus = new Timer(500);

        /// <summary>
        /// Null until a position is stored.
        /// </summary>
        public static LastBDPostion LastBDPostion = null;

        public static Timer pTimerForLoadPetEncycDelay = new Timer(500);

        public static bool PetEncycLoaded = false;
    }
}
