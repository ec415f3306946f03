/*
 * Shows a pet's recorded track for one day by loading a server page into a WebView, with buttons
 * for today or one to three days back. Each button handler computes its day as a short date
 * string, stores the choice, recolors the day buttons through SwitchDay and rebuilds the page URL
 * from App.WebURL, that date, the stored pet ID and a tick count. The pet ID is read once in the
 * constructor, so every later URL uses the same pet.
 */
using System;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObroTia.Views {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Tracks : ContentPage {
        /// <summary>
        /// Names the days the buttons choose between: Today is zero days back and each TodaySubN is
        /// N days back.
        /// </summary>
        enum SelectedDay {
            Today,
            TodaySub1,
            TodaySub2,
            TodaySub3
        }
        /// <summary>
        /// Paints btnToday, btnTodaySub1 and btnTodaySub2 gray with dark text first, then gives the
        /// button matching Day an orange background and white text, so at most one of them is
        /// highlighted.
        /// </summary>
        private void SwitchDay(SelectedDay Day) {
            this.btnToday.BackgroundColor = Color.FromHex("#E6E6E6");
            this.btnToday.TextColor = Color.FromHex("#333333");
            this.btnTodaySub1.BackgroundColor = Color.FromHex("#E6E6E6");
            this.btnTodaySub1.TextColor = Color.FromHex("#333333");
            this.btnTodaySub2.BackgroundColor = Color.FromHex("#E6E6E6");
            this.btnTodaySub2.TextColor = Color.FromHex("#333333");
            switch (Day) {
                case SelectedDay.Today:
                    this.btnToday.BackgroundColor = Color.FromHex("#EA4016");
                    this.btnToday.TextColor = Color.FromHex("#FFFFFF");
                    break;
                case SelectedDay.TodaySub1:
                    this.btnTodaySub1.BackgroundColor = Color.FromHex("#EA4016");
                    this.btnTodaySub1.TextColor = Color.FromHex("#FFFFFF");
                    break;
                case SelectedDay.TodaySub2:
                    this.btnTodaySub2.BackgroundColor = Color.FromHex("#EA4016");
                    this.btnTodaySub2.TextColor = Color.FromHex("#FFFFFF");
                    break;
            }
        }
        /// <summary>
        /// The page opens on yesterday, the same date the constructor loads.
        /// </summary>
        SelectedDay G_SelectedDay = SelectedDay.TodaySub1;
        string G_PhoneNumber = string.Empty;
        string G_IMEI = string.Empty;
        string G_PetID = string.Empty;
        string G_AddedTime = string.Empty;
        public Tracks() {
            InitializeComponent();
            this.G_SelectedDay = SelectedDay.TodaySub1;
            this.SwitchDay(G_SelectedDay);
            Xamarin.Essentials.Preferences.Get("CurrDeviceIMEI", "");
            // Falls back to a fixed GUID string when no preference is stored under CurrPetID.
            this.G_PetID = Xamarin.Essentials.Preferences.Get("CurrPetID", "00000000-0000-0000-0000-000000000000");
            string G_AddedTime = DateTime.Today.AddDays(-1).ToShortDateString();
            this.G_SelectedDay = SelectedDay.TodaySub1;
            this.SwitchDay(this.G_SelectedDay);
            // DateTime.Now.Ticks changes between calls, so the V value makes each request URL
            // differ from earlier ones even for the same day.
            this.webView.Source = $"{App.WebURL}PetTracks.aspx?AddedTime={G_AddedTime}&PetID={this.G_PetID}&V={DateTime.Now.Ticks.ToString()}";
        }
        protected override void OnAppearing() {
        }
        async void ToolbarItem_Clicked(object sender, EventArgs e) {
            // Closes the page by popping the modal stack, so the page must have been shown
            // modally.
            await this.Navigation.PopModalAsync();
        }

        async void BtnNavBack_Clicked(object sender, EventArgs e) {
            await this.Navigation.PopModalAsync();
        }

        void BtnToday_Clicked(object sender, EventArgs e) {
            // The AddedTime text follows the device culture's short date pattern, so the server
            // page receives dates in that format.
            this.G_AddedTime = DateTime.Today.ToShortDateString();
            this.G_SelectedDay = SelectedDay.Today;
            this.SwitchDay(this.G_SelectedDay);
            string Url = $"{App.WebURL}PetTracks.aspx?AddedTime={this.G_AddedTime}&PetID={this.G_PetID}&V={DateTime.Now.Ticks.ToString()}";
            this.webView.Source = Url;
        }

        void BtnTodaySub1_Clicked(object sender, EventArgs e) {
            // AddDays(-1) from midnight today gives yesterday; the handlers for two and three days
            // back use -2 and -3 the same way.
            this.G_AddedTime = System.DateTime.Today.AddDays(-1).ToShortDateString();
            this.G_SelectedDay = SelectedDay.TodaySub1;
            this.SwitchDay(this.G_SelectedDay);
            string Url = $"{App.WebURL}PetTracks.aspx?AddedTime={this.G_AddedTime}&PetID={this.G_PetID}&V={DateTime.Now.Ticks.ToString()}";
            this.webView.Source = Url;
        }

        void BtnTodaySub2_Clicked(object sender, EventArgs e) {
            this.G_AddedTime = System.DateTime.Today.AddDays(-2).ToShortDateString();
            this.G_SelectedDay = SelectedDay.TodaySub2;
            this.SwitchDay(this.G_SelectedDay);
            string Url = $"{App.WebURL}PetTracks.aspx?AddedTime={this.G_AddedTime}&PetID={this.G_PetID}&V={DateTime.Now.Ticks.ToString()}";
            this.webView.Source = Url;
        }
        void BtnTodaySub3_Clicked(object sender, EventArgs e) {
            // Same steps as the other day buttons, with an offset of three days.
            this.G_AddedTime = System.DateTime.Today.AddDays(-3).ToShortDateString();
            this.G_SelectedDay = SelectedDay.TodaySub3;
            this.SwitchDay(this.G_SelectedDay);
            string Url = $"{App.WebURL}PetTracks.aspx?AddedTime={this.G_AddedTime}&PetID={this.G_PetID}&V={DateTime.Now.Ticks.ToString()}";
            this.webView.Source = Url;
        }
    }
}
