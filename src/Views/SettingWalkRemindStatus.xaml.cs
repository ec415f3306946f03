/*
 * Shows the logged-in user's walk reminders, which it fetches from a web API by login name, with
 * one extra request per entry to get the pet's name. The shared AppGlobalState.NewWalkPetLoaded
 * flag controls when a reload happens: a load sets it, and opening AddWalkPet clears it. The
 * shared timer's handler and pull-to-refresh reload only while the flag is clear. Deletes and
 * OnAppearing always reload.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ObroTia.Utils;
using Newtonsoft.Json.Linq;
using ObroTia.Models;
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using ObroTia.Global;

namespace ObroTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingWalkRemindStatus : ContentPage
    {
        public ObservableCollection<WalkPetModel> WalkPetList { get; set; }
        public void LoadWalkPetList()
        {
            string login = Preferences.Get("LoginName", "");
            string jsonWalkpetlist = WebAPI.CallGetWebAPI_String("GetWalkPetListByLoginName", "?LoginName=" + login, "GET");
            // An exact "[]" reply shows the placeholder and returns early, so ItemsSource and the
            // loaded flag are left as they were.
            if (jsonWalkpetlist == "[]")
            {
                NoWalkPet.IsVisible = true;
                lvWalkPetList.IsVisible = false;
                return;
            }
            else
            {
                NoWalkPet.IsVisible = false;
                lvWalkPetList.IsVisible = true;
            }
            JArray walkpetlist = (JArray)JsonConvert.DeserializeObject(jsonWalkpetlist);
            // Each call builds a new collection and replaces the list's source instead of editing
            // the old one.
            WalkPetList = new ObservableCollection<WalkPetModel>();
            for (int i = 0; i < walkpetlist.Count; i++)
            {
                // This sends one GetPet request per reminder, and PetName comes from that reply.
                JObject petinfo = WebAPI.CallGetWebAPI("GetPet", "?PetID=" + walkpetlist[i]["PetID"], "GET");
                WalkPetModel walkpet = new WalkPetModel
                {
                    ID = (walkpetlist[i]["ID"]).ToString(),
                    PetID = (walkpetlist[i]["PetID"]).ToString(),
                    PetName = petinfo["PetName"].ToString(),
                    WalkPetTime = DateTime.Parse((walkpetlist[i]["WalkPetTime"]).ToString()).ToShortDateString(),
                };
                WalkPetList.Add(walkpet);
            }
            lvWalkPetList.ItemsSource = WalkPetList;
            lvWalkPetList.IsRefreshing = false;
            // With the flag set, timer ticks and refreshes skip reloading until the add page
            // clears it again.
            AppGlobalState.NewWalkPetLoaded = true;
        }
        private async void BtnDel_Clicked(object sender, EventArgs e)
        {
            // The button's CommandParameter must hold the reminder ID as a string; it is sent as
            // the ID query value.
            string ID = (sender as Button).CommandParameter as string;
            string url = "?ID=" + ID;
            WebAPI.CallDeleteWebAPI("DeleteWalkPet", url, "Delete");
            // Reloads after the delete whatever the loaded flag says, so the removed row goes
            // away.
            LoadWalkPetList();
        }
        private async void MiDel_Clicked(object sender, EventArgs e)
        {
            string ID = (sender as MenuItem).CommandParameter as string;
            string url = "?ID=" + ID;
            WebAPI.CallDeleteWebAPI("DeleteWalkPet", url, "Delete");
            LoadWalkPetList();
        }
        public SettingWalkRemindStatus()
        {
            InitializeComponent();
            btnNavBack.Source = ImageSource.FromResource("ObroTia.Images.circleleft.png");
            // The constructor loads only while the flag is clear, but OnAppearing loads again
            // anyway.
            if(!AppGlobalState.NewWalkPetLoaded)
                LoadWalkPetList();
            // The timer is shared app-wide, so this page attaches its handler while it is shown and
            // detaches it when it disappears. With AutoReset it keeps firing on a thread-pool thread.
            AppGlobalState.pTimerNewWalkPetAdded.AutoReset = true;
            AppGlobalState.pTimerNewWalkPetAdded.Enabled = true;
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Attached on every appearance and removed in OnDisappearing; the two must stay paired
            // or a handler is attached twice.
            AppGlobalState.pTimerNewWalkPetAdded.Elapsed += ReLoadWalkPetList;
            AppGlobalState.pTimerNewWalkPetAdded.Enabled = true;
            LoadWalkPetList();
        }
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            AppGlobalState.pTimerNewWalkPetAdded.Elapsed -= ReLoadWalkPetList;
        }
        private async void ToolbarItem_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }
        private async void BtnNavBack_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }
        private async void BtnAddWalkPet_Clicked(object sender, EventArgs e)
        {
            // Stopping the timer and clearing the flag lets the next refresh or tick reload;
            // OnAppearing turns the timer back on.
            AppGlobalState.pTimerNewWalkPetAdded.Enabled = false;
            AppGlobalState.NewWalkPetLoaded = false;
            await Navigation.PushModalAsync(new AddWalkPet());
        }
        private void LvWalkPetList_Refreshing(object sender, EventArgs e)
        {
            if (!AppGlobalState.NewWalkPetLoaded)
                LoadWalkPetList();
            // Stops the spinner even when no reload was needed.
            lvWalkPetList.IsRefreshing = false;
        }
        private void ReLoadWalkPetList(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Elapsed fires on a pool thread; the flag is read and the list loaded on the UI thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                if (!AppGlobalState.NewWalkPetLoaded)
                    LoadWalkPetList();
            });
        }
    }
}
