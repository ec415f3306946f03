/*
 * Builds the root page and, on start, fills two shared lists in Global.AppGlobalState with
 * recommended encyclopedia entries and goods from the web API. The constructor creates MainPage
 * and stores it in global state, then OnStart runs both loaders one after the other. Each loader
 * first puts in a new empty collection, so when there is no network or the reply is an empty
 * array, the list ends up empty rather than holding old entries.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using ObroTia.Models;
using ObroTia.Utils;
using ObroTia.Views;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObroTia
{
    public partial class App : Application
    {
        public static string WebAPIURL = "http://pet.example/api/";
        // The collar vendor's device server (app/device/{IMEI}); the phone stand-in points it at this machine.
        public static string DeviceServerURL = "http://203.0.113.10:8000/";
        // The company's web pages (PetWalkMap.aspx, the map tab's page); the phone stand-in points it at this machine.
        public static string WebURL = "https://pet.example/";

        public App()
        {
            InitializeComponent();

            MainPage mainPage = new MainPage();

            MainPage = mainPage;

            // This stores the same instance that was just set as the root page, so code reading
            // global state reaches the page on screen.
            Global.AppGlobalState.Page_MainPage = mainPage;
        }

        protected override async void OnStart()
        {
            // An empty string, the default when the key was never saved, means no device is
            // stored, and the connection check is skipped.
            string currDevice = Preferences.Get("CurrDeviceGUID", "");
            if (currDevice != "")
            {
                bool IsDeviceConn = Global.AppGlobalState.DeviceConected;
            }


            LoadPetEncycList();
            LoadGoodsList();
        }

        protected override void OnSleep()
        {
        }

        protected override void OnResume()
        {
        }

        public void LoadPetEncycList()
        {
            Global.AppGlobalState.PetEncycModelList = new ObservableCollection<PetEncycModel>();

            if (!ObroTia.Utils.NetworkUtils.IsNetworkAvailable())
            { 
                return;
            }
            string strJSON = WebAPI.CallGetWebAPI_String($"GetRecommendEncycList","?count=5","GET");
            // Only the exact text "[]" returns early; any other empty array text is still parsed
            // and adds nothing.
            if(strJSON == "[]")
            {
                return;
            }

            // The cast expects a top-level JSON array; an object reply would throw
            // InvalidCastException.
            Newtonsoft.Json.Linq.JArray res = (Newtonsoft.Json.Linq.JArray)Newtonsoft.Json.JsonConvert.DeserializeObject(strJSON);

            for (int i = 0; i < res.Count; i++)
            {
                // A field missing from an item makes the indexer return null, so ToString throws.
                // TitlePic becomes a full image URL by adding the upload folder before the stored
                // name and ".jpg" after it.
                PetEncycModel Encyc = new PetEncycModel()
                {
                     ID = res[i]["ID"].ToString(),
                     EncycID = res[i]["EncycID"].ToString(),
                     EncycTitle = res[i]["EncycTitle"].ToString(),
                     TitlePic = "http://pet.example/upload/petEncyc/" + res[i]["TitlePic"].ToString() + ".jpg"
                };
                Global.AppGlobalState.PetEncycModelList.Add(Encyc);
            }
        }

        public void LoadGoodsList()
        {
            Global.AppGlobalState.GoodsModelList = new ObservableCollection<GoodsModel>();

            if (!ObroTia.Utils.NetworkUtils.IsNetworkAvailable())
            {
                return;
            }
            string strJSON = WebAPI.CallGetWebAPI_String($"GetRecommendGoodsList", "?count=8", "GET");
            if (strJSON == "[]")
            {
                return;
            }

            Newtonsoft.Json.Linq.JArray res = (Newtonsoft.Json.Linq.JArray)Newtonsoft.Json.JsonConvert.DeserializeObject(strJSON);

            for (int i = 0; i < res.Count; i++)
            {
                // Same mapping as the encyclopedia list, while H5Url is stored unchanged.
                GoodsModel Goods = new GoodsModel()
                {
                    GoodsID = res[i]["GoodsID"].ToString(),
                    GoodsName = res[i]["GoodsName"].ToString(),
                    GoodsPic = "http://pet.example/upload/goods/" + res[i]["GoodsPic"].ToString() + ".jpg",
                    H5Url = res[i]["H5Url"].ToString()
                };
                Global.AppGlobalState.GoodsModelList.Add(Goods);
            }
        }

        public static bool G_Navigated = false;
    }
}
