/*
 * Displays one encyclopedia entry in a modal page. On each appearance it reads the current entry
 * ID from shared app state, fetches that entry's detail JSON with a GET call, and fills in the
 * picture, title and content. The back button clears the shared ID before closing.
 */
using System;
using ObroTia.Global;
using ObroTia.Utils;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObroTia.Views {
    [XamlCompilation (XamlCompilationOptions.Compile)]
    public partial class EncycDetail : ContentPage {
        public EncycDetail () {
            InitializeComponent ();
        }

        public void LoadEncycDetail () {
            var EncycID = AppGlobalState.CurrEncycID;
            var resultJson = WebAPI.CallGetWebAPI ("GetEncycDetail", "?EncycID=" + EncycID, "GET");
            /*imgTitlePic*/
            this.imgTitlePic.Source = "http://pet.example/upload/petEncyc/" + resultJson["TitlePic"].ToString () + ".jpg";
            this.lblEncycTitle.Text = resultJson["EncycTitle"].ToString ();
            this.lblEncycContent.Text = resultJson["EncycContent"].ToString ();
        }

        protected override void OnAppearing () {
            base.OnAppearing ();

            LoadEncycDetail ();
        }

        async void BtnNavBack_Clicked (object sender, EventArgs e) {
            // Cleared before popping so no stale entry ID remains in shared state.
            AppGlobalState.CurrEncycID = string.Empty;
            await Navigation.PopModalAsync ();
        }
    }
}
