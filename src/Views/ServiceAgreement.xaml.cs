/*
 * Shows the service agreement text, read once in the constructor from a resource embedded in the
 * assembly that holds UserLogin. The back button clears AppGlobalState.CurrEncycID and then closes
 * this modal page.
 */
using System;
using System.IO;
using System.Reflection;
using ObroTia.Global;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using Xamarin.Forms.Xaml;

namespace ObroTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ServiceAgreement : ContentPage
    {
        public ServiceAgreement()
        {
            InitializeComponent();

            string path = string.Empty;

            path = "ObroTia.";

            // The resource name comes to "ObroTia.Files.ServiceAgreement.txt". If no resource has
            // that name, the stream is null and the StreamReader constructor throws.
            using (StreamReader reader = new StreamReader(typeof(UserLogin).GetTypeInfo().Assembly.GetManifestResourceStream(path + "Files.ServiceAgreement.txt")))
            {
                lblContent.Text = reader.ReadToEnd();
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        private async void BtnNavBack_Clicked(object sender, EventArgs e)
        {
            // This is cleared before the modal is popped.
            AppGlobalState.CurrEncycID = string.Empty;
            await Navigation.PopModalAsync();
        }
    }
}
