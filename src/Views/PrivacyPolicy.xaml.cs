/*
 * Shows privacy-policy text read once, at construction, from an embedded resource file into a
 * label; the back button clears AppGlobalState.CurrEncycID and closes the page, which expects to
 * have been pushed modally.
 */
using System;
using System.Reflection;
using System.IO;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using ObroTia.Global;

namespace ObroTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PrivacyPolicy : ContentPage
    {
        public PrivacyPolicy()
        {
            InitializeComponent();

            string resourseName = "ObroTia.";
            // The resource name joins the "ObroTia." prefix with the dotted folder path, taken
            // from the assembly that holds UserLogin.
            using (var stream = new StreamReader(typeof(UserLogin).GetTypeInfo().Assembly.GetManifestResourceStream(resourseName + "Files.PrivacyPolicy.txt")))
            {
                this.lblContent.Text = stream.ReadToEnd();
            }

        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        async void BtnNavBack_Clicked(object sender, EventArgs e)
        {
            // Reset before popping, so the value is already empty once the page is gone.
            AppGlobalState.CurrEncycID = string.Empty;

            await Navigation.PopModalAsync();

        }
    }
}
