/*
 * Code-behind for a page with four day buttons and a web view, where exactly one button shows the
 * selected day. The choice lives in G_SelectedDay, and every path that changes it, from the
 * constructor or a button click, then calls SwitchDay to repaint the buttons. Both back handlers
 * close the page with PopModalAsync, and only the TodaySub3 click also reloads the web view.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static ObroTia.Views.H5Tracks;

namespace ObroTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    
    public partial class H5Tracks : ContentPage
    {
        enum SelectedDay
        {
            Today,
            TodaySub1,
            TodaySub2,
            TodaySub3
        }

        /// <summary>
        /// Starts at TodaySub1, and the constructor sets and applies the same value, so the page
        /// opens with that button highlighted.
        /// </summary>
        SelectedDay G_SelectedDay=SelectedDay.TodaySub1;
        public H5Tracks()
        {
            // Must come before any button access, because the XAML-named fields are only assigned
            // here.
            InitializeComponent();

            btnNavBack.Source = ImageSource.FromResource("ObroTia.Images.circleleft.png");

            G_SelectedDay = SelectedDay.TodaySub1;
            SwitchDay(G_SelectedDay);
        }

        async void ToolbarItem_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }

        async void BtnNavBack_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }

        /// <summary>
        /// Paints all four buttons with the idle colors first, then only the requested one with the
        /// highlight colors. For example, going from TodaySub1 to Today greys TodaySub1 again
        /// before Today lights up, so no earlier highlight is left behind.
        /// </summary>
        void SwitchDay(SelectedDay Day)
        {
            btnToday.BackgroundColor = Color.FromHex("#E6E6E6");
            btnToday.TextColor = Color.FromHex("#333333");

            btnTodaySub1.BackgroundColor = Color.FromHex("#E6E6E6");
            btnTodaySub1.TextColor = Color.FromHex("#333333");

            btnTodaySub2.BackgroundColor = Color.FromHex("#E6E6E6");
            btnTodaySub2.TextColor = Color.FromHex("#333333");

            btnTodaySub3.BackgroundColor = Color.FromHex("#E6E6E6");
            btnTodaySub3.TextColor = Color.FromHex("#333333");

            switch (Day)
            {
                case SelectedDay.Today:
                    btnToday.BackgroundColor = Color.FromHex("#EA4016");
                    btnToday.TextColor = Color.FromHex("#FFFFFF");
                    break;
                case SelectedDay.TodaySub1:
                    btnTodaySub1.BackgroundColor = Color.FromHex("#EA4016");
                    btnTodaySub1.TextColor = Color.FromHex("#FFFFFF");
                    break;
                case SelectedDay.TodaySub2:
                    btnTodaySub2.BackgroundColor = Color.FromHex("#EA4016");
                    btnTodaySub2.TextColor = Color.FromHex("#FFFFFF");
                    break;
                case SelectedDay.TodaySub3:
                    btnTodaySub3.BackgroundColor = Color.FromHex("#EA4016");
                    btnTodaySub3.TextColor = Color.FromHex("#FFFFFF");
                    break;
                // A value outside the four members leaves every button idle.
                default:
                    break;
            }
        }

        /// <summary>
        /// Each click handler stores its day before repainting, so the field always matches the
        /// highlighted button.
        /// </summary>
        void BtnToday_Clicked(object sender, EventArgs e)
        {
            G_SelectedDay = SelectedDay.Today;
            SwitchDay(G_SelectedDay);
        }

        void BtnTodaySub1_Clicked(object sender, EventArgs e)
        {
            G_SelectedDay = SelectedDay.TodaySub1;
            SwitchDay(G_SelectedDay);
        }

        void BtnTodaySub2_Clicked(object sender, EventArgs e)
        {
            G_SelectedDay = SelectedDay.TodaySub2;
            SwitchDay(G_SelectedDay);
        }

        async void BtnTodaySub3_Clicked(object sender, EventArgs e)
        {
            G_SelectedDay = SelectedDay.TodaySub3;
            SwitchDay(G_SelectedDay);

            // The reload runs after the repaint, so the highlight changes first.
            webView.Reload();
        }
    }

}
