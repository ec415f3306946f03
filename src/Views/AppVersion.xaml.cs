/*
 * Modal page that shows the app version after a fixed label and closes from either its toolbar
 * item or its back button.
 */
using Newtonsoft.Json.Linq;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObroTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AppVersion : ContentPage
    {
        public AppVersion()
        {
            InitializeComponent();
            // Runs after InitializeComponent, which creates lblVersionName.
            lblVersionName.Text = " - 公测版 " + AppInfo.Version.ToString();
        }

        async void ToolbarItem_Clicked(object sender, EventArgs e)
        {
            // Pops the modal stack, so the page must be shown with PushModalAsync.
            await Navigation.PopModalAsync();

        }

        async void BtnNavBack_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();

        }

    }
}
