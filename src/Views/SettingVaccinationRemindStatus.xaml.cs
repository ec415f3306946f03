/*
 * Shows the logged-in user's vaccination records, fetched as JSON from a web API, in a list that
 * can be refreshed, deleted from, and added to. Two shared values in AppGlobalState coordinate
 * reloads: the NewVaccinumLoaded flag and a shared timer. A load sets the flag; opening the add
 * page clears it and stops the timer. Reappearing restarts the timer, whose ticks then reload only
 * while the flag is clear.
 */
using System;
using System.Collections.ObjectModel;
using System.Timers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObroTia.Global;
using ObroTia.Models;
using ObroTia.Utils;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObroTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingVaccinationRemindStatus : ContentPage
    {
        public ObservableCollection<VaccinumModel> VaccinumList { get; set; }
        public void LoadVaccinumList()
        {
            string LoginName = Preferences.Get("LoginName", "");
            // The login name defaults to an empty string when none is stored, and the API answers
            // with a JSON array as text.
            string JSONString = WebAPI.CallGetWebAPI_String("GetVaccinumListByLoginName", "?LoginName=" + LoginName, "GET");
            // An empty result is detected by comparing the raw text with "[]", and in that case
            // the flag is left unchanged.
            if (JSONString == "[]")
            {
                #region 如果API返回的结果是空的，那么显示提示信息，让用户添加
                NoVaccinum.IsVisible = true;
                lvVaccinumList.IsVisible = false;
                #endregion
            }
            else
            {
                NoVaccinum.IsVisible = false;
                lvVaccinumList.IsVisible = true;
                // Each array element must carry ID, VaccinumName, PetName and VaccinumDate; the
                // date is parsed and re-rendered as a short date in the current culture.
                JArray jsonArray = (JArray)JsonConvert.DeserializeObject(JSONString);
                // A fresh collection is built on every non-empty load and rebound as ItemsSource,
                // rather than the old one being cleared.
                VaccinumList = new ObservableCollection<VaccinumModel>();
                for (int i = 0; i < jsonArray.Count; i++)
                {
                    VaccinumModel vaccinum = new VaccinumModel();
                    vaccinum.ID = jsonArray[i]["ID"].ToString();
                    vaccinum.VaccinumName = jsonArray[i]["VaccinumName"].ToString();
                    vaccinum.PetName = jsonArray[i]["PetName"].ToString();
                    vaccinum.VaccinumDate = DateTime.Parse(jsonArray[i]["VaccinumDate"].ToString()).ToShortDateString();
                    VaccinumList.Add(vaccinum);
                }

                lvVaccinumList.ItemsSource = VaccinumList;
                lvVaccinumList.IsRefreshing = false;
                // Once set, the timer and pull-to-refresh handlers skip reloading until something
                // clears the flag again.
                AppGlobalState.NewVaccinumLoaded = true;
            }
        }
        private async void BtnDel_Clicked(object sender, EventArgs e)
        {
            string ID = (sender as Button).CommandParameter as string;
            string Params = "?ID=" + ID;
            // The deleted row's ID comes from the button's CommandParameter, and the list is
            // reloaded at once whatever the flag says.
            WebAPI.CallDeleteWebAPI("DeleteVaccinum", Params, "Delete");
            LoadVaccinumList();
        }
        private async void MiDel_Clicked(object sender, EventArgs e)
        {
            // Same deletion path as BtnDel_Clicked, triggered from the row's context menu.
            string ID = (sender as MenuItem).CommandParameter as string;
            string Params = "?ID=" + ID;
            WebAPI.CallDeleteWebAPI("DeleteVaccinum", Params, "Delete");
            LoadVaccinumList();
        }

        public SettingVaccinationRemindStatus()
		{
			InitializeComponent();
            btnNavBack.Source = ImageSource.FromResource("ObroTia.Images.circleleft.png");

            // The constructor loads only when the flag is clear, while OnAppearing always loads.
            if (!AppGlobalState.NewVaccinumLoaded)
            {
                LoadVaccinumList();
            }

            // The timer is shared app-wide, so this page attaches its handler while it is shown
            // and detaches it when it disappears.
            AppGlobalState.pTimerNewVaccinumAdded.AutoReset = true;
            AppGlobalState.pTimerNewVaccinumAdded.Enabled = true;
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // OnDisappearing removes this handler, so repeated appearances do not stack handlers.
            AppGlobalState.pTimerNewVaccinumAdded.Elapsed += new ElapsedEventHandler(ReLoadVaccinumList);
            AppGlobalState.pTimerNewVaccinumAdded.Enabled = true;
            LoadVaccinumList();
        }
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            AppGlobalState.pTimerNewVaccinumAdded.Elapsed -= new ElapsedEventHandler(ReLoadVaccinumList);
        }

        private async void ToolbarItem_Clicked(object sender, EventArgs e)
        {
            // The timer is stopped before the page is popped.
            AppGlobalState.pTimerNewVaccinumAdded.Enabled = false;
            await Navigation.PopModalAsync();
        }       
        private async void BtnNavBack_Clicked(object sender, EventArgs e)
        {
            AppGlobalState.pTimerNewVaccinumAdded.Enabled = false;
            await Navigation.PopModalAsync();
        }
        private async void BtnAddVaccinum_Clicked(object sender, EventArgs e)
        {
            AppGlobalState.pTimerNewVaccinumAdded.Enabled = false;
            // Clearing the flag makes the next timer tick after this page reappears reload the
            // list, so the newly added record shows up.
            AppGlobalState.NewVaccinumLoaded = false;
            await Navigation.PushModalAsync(new AddVaccinum());
        }

        private void LvVaccinumList_Refreshing(object sender, EventArgs e)
        {
            if (!AppGlobalState.NewVaccinumLoaded)
            {
                LoadVaccinumList();
            }
            // Reset either way so the refresh spinner stops even when no reload happened.
            lvVaccinumList.IsRefreshing = false;
        }

        private void ReLoadVaccinumList(object sender, ElapsedEventArgs e)
        {
            // Elapsed fires on a pool thread; the flag is read and the list loaded on the UI thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                if (!AppGlobalState.NewVaccinumLoaded)
                {
                    LoadVaccinumList();
                }
            });
        }
    }
}
