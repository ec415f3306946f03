/*
 * Shows a scrollable list of pet encyclopedia entries fetched from the FindEncycList web API. The
 * constructor attaches DetectingLoadPetEncycDelay to the shared AppGlobalState timer. When the
 * timer fires, the handler stops it and, on the UI thread, loads the first page of 10 entries
 * unless AppGlobalState.PetEncycLoaded is already set. When the last row scrolls into view, two
 * more entries older than the cached G_LastOldMsgTime are requested and appended. Tapping a row
 * stores its EncycID in AppGlobalState and opens EncycDetail modally, and both back paths pop this
 * modal page.
 */
using System;
using System.Collections.ObjectModel;
using System.Net.Http;
using Plugin.Media;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;



using ObroTia.Models;
using LeoJHarris.FormsPlugin.Abstractions;
using ObroTia.Utils;
using ObroTia.Global;


using Plugin.Permissions.Abstractions;

using AiForms.Effects;


namespace ObroTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AllPetEncyc : ContentPage
    {
        /// <summary>
        /// Both loaders append to this collection and then reassign it as the ListView's
        /// ItemsSource, so rows accumulate across pages.
        /// </summary>
        public ObservableCollection<PetEncycModel> PetEncycModelList { get; set; }

        /// <summary>
        /// These are static, so they are shared by every instance of this page; each non-empty
        /// response overwrites both.
        /// </summary>
        public static DateTime G_LastNewMsgTime = DateTime.Now; //缓存的第一个最新消息时间
        public static DateTime G_LastOldMsgTime = DateTime.Now; //缓存的最后一个老消息时间

        /// <summary>
        /// Each construction adds one more Elapsed handler to the shared timer; it does not remove
        /// handlers added earlier.
        /// </summary>
        public AllPetEncyc()
		{
			InitializeComponent ();

            this.PetEncycModelList = new ObservableCollection<PetEncycModel>();

            // Stopping before Start restarts the interval, so the first load waits a full timer
            // period from page creation.
            AppGlobalState.pTimerForLoadPetEncycDelay.Stop();
            AppGlobalState.pTimerForLoadPetEncycDelay.AutoReset = true;   //设置是执行一次（false）还是一直执行(true)

            AppGlobalState.pTimerForLoadPetEncycDelay.Elapsed += new System.Timers.ElapsedEventHandler(DetectingLoadPetEncycDelay);   //到达时间的时候执行事件；
            AppGlobalState.pTimerForLoadPetEncycDelay.Start();   //启动定时器
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        public void LoadPetEncycList()
        {
            this.aiMomentsLoading.IsVisible = true;
            this.aiMomentsLoading.IsRunning = true;
            this.MomentsLoading.IsVisible = true;
            this.IsBusy = true;

            this.NoMsg.IsVisible = true;

            this.lvPetEncycList.IsVisible = false;

            // A tick is 100 ns, so dividing by 10,000,000 gives seconds, and integer division
            // drops any fractional second after the fixed offset is subtracted.
            String LastTicks = ((DateTime.Now.Ticks - 621356256000000000)/10000000).ToString(); //截取到秒（小数点之前的秒）

            JObject o = new JObject();
            o.Add("AddedTime", LastTicks);
            o.Add("Count", 10);
            // Asks the server for up to 10 entries added before that second.
            o.Add("TimeDirection", "before");

            string ret = ObroTia.Utils.WebAPI.CallPostWebAPI_String("FindEncycList", "POST", o);

            // Only the exact text "[]" is treated as empty; anything else goes on to be parsed as
            // a JSON array.
            if (ret == @"[]")
            {
                this.IsBusy = false;

                this.NoMsg.IsVisible = true;

                this.lvPetEncycList.IsVisible = false;
                this.aiMomentsLoading.IsVisible = false;
                this.aiMomentsLoading.IsRunning = false;
                this.MomentsLoading.IsVisible = false;
                return;
            }
            this.NoMsg.IsVisible = false;

            this.lvPetEncycList.IsVisible = true;

            JArray ja = (JArray)JsonConvert.DeserializeObject(ret);

            if (ja.Count>0)
            {
                // The first element's AddedTime becomes the newest time and the last element's
                // becomes the oldest, which is the cursor for the next page.
                G_LastNewMsgTime = DateTime.Parse(ja[0]["AddedTime"].ToString());
                G_LastOldMsgTime = DateTime.Parse(ja[ja.Count-1]["AddedTime"].ToString());
            }
            
            for (int i = 0; i < ja.Count; i++)
            {
                // TitlePic is stored as a bare name and turned into a full image URL by adding the
                // upload path prefix and a ".jpg" suffix.
                PetEncycModel petEncycModel = new PetEncycModel
                {
                    ID = ja[i]["ID"].ToString(),

                    EncycID = ja[i]["EncycID"].ToString(),
                    EncycTitle = ja[i]["EncycTitle"].ToString(),
                    TitlePic = "http://pet.petserver.example/upload/petEncyc/" + ja[i]["TitlePic"].ToString()+".jpg"
                };

                PetEncycModelList.Add(petEncycModel);
            }

            this.lvPetEncycList.ItemsSource = this.PetEncycModelList;

            // Once this global flag is set, later timer ticks, including those from new instances
            // of this page, skip the initial load.
            AppGlobalState.PetEncycLoaded = true;
            this.IsBusy = false;

            this.aiMomentsLoading.IsVisible = false;
            this.aiMomentsLoading.IsRunning = false;
            this.MomentsLoading.IsVisible = false;
        }


        //Async when user scroll to the end
        async void LoadPetEncycs(DateTime LastMsgTime)
        {
            this.aiMomentsLoading.IsVisible = true;
            this.aiMomentsLoading.IsRunning = true;
            this.MomentsLoading.IsVisible = true;
            this.IsBusy = true;

            // The cursor comes from the static G_LastOldMsgTime, the oldest entry shown so far,
            // and is converted to seconds the same way as in LoadPetEncycList.
            String LastTicks = ((G_LastOldMsgTime.Ticks - 621356256000000000) / 10000000).ToString(); //截取到秒（小数点之前的秒）

            JObject o = new JObject();
            o.Add("AddedTime", LastTicks);
            o.Add("Count", 2);
            o.Add("TimeDirection", "before");

            string ret = ObroTia.Utils.WebAPI.CallPostWebAPI_String("FindEncycList", "POST", o);

            // On an empty page the list stays visible and only the spinner is hidden, so reaching
            // the end again sends the same request once more.
            if (ret == @"[]")
            {
                this.IsBusy = false;

                this.aiMomentsLoading.IsVisible = false;
                this.aiMomentsLoading.IsRunning = false;
                this.MomentsLoading.IsVisible = false;
                return;
            }

            JArray ja = (JArray)JsonConvert.DeserializeObject(ret);

            if (ja.Count > 0)
            {
                G_LastNewMsgTime = DateTime.Parse(ja[0]["AddedTime"].ToString());
                G_LastOldMsgTime = DateTime.Parse(ja[ja.Count - 1]["AddedTime"].ToString());
            }

            for (int i = 0; i < ja.Count; i++)
            {
                PetEncycModel petEncycModel = new PetEncycModel
                {
                    ID = ja[i]["ID"].ToString(),

                    EncycID = ja[i]["EncycID"].ToString(),
                    EncycTitle = ja[i]["EncycTitle"].ToString(),
                    TitlePic = "http://pet.petserver.example/upload/petEncyc/" + ja[i]["TitlePic"].ToString()+".jpg"

                };

                PetEncycModelList.Add(petEncycModel);
            }

            this.lvPetEncycList.ItemsSource = this.PetEncycModelList;
            this.IsBusy = false;

            this.aiMomentsLoading.IsVisible = false;
            this.aiMomentsLoading.IsRunning = false;
            this.MomentsLoading.IsVisible = false;
        }

        private void DetectingLoadPetEncycDelay(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Stopping here makes the load run at most once per start, even though AutoReset is
            // true.
            AppGlobalState.pTimerForLoadPetEncycDelay.Stop();

            // Elapsed runs off the UI thread, so the control updates in LoadPetEncycList are
            // marshalled to the main thread.
            Device.BeginInvokeOnMainThread(async () =>
            {
                if (!AppGlobalState.PetEncycLoaded)
                {
                    LoadPetEncycList();
                }
            });
        }

        private async void lvPetEncycList_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            // The selected EncycID is kept in global state before the detail page is pushed.
            AppGlobalState.CurrEncycID = (e.Item as PetEncycModel).EncycID;

            await Navigation.PushModalAsync(new EncycDetail());
        }

        async void NaviBack()
        {
            await Navigation.PopModalAsync();
        }
        /// <summary>
        /// Returning true marks the hardware back press as handled, so the modal pop in NaviBack is
        /// the only navigation that happens.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            NaviBack();

            return true;
        }

        private async void BtnNavBack_Clicked(object sender, EventArgs e)
        {
            NaviBack();
        }

        private void lvPetEncycList_ItemAppearing(object sender, ItemVisibilityEventArgs e)
        {
            // A further page is requested only when the row now appearing is the current last item
            // of the collection.
            if ((PetEncycModel)e.Item == PetEncycModelList[PetEncycModelList.Count - 1])
            {
                LoadPetEncycs(G_LastOldMsgTime);
            }
        }
    }
}
