/*
 * Code-behind for a modally shown about page: it sets a version label, and its button handlers
 * either push further modal pages or pop this page off the modal stack.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Newtonsoft.Json;
using Xamarin.Essentials;

namespace ObroTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingAbout : ContentPage
    {

        public SettingAbout()
        {
            InitializeComponent();

            // The label joins a fixed prefix with the installed app version from
            // Xamarin.Essentials.
            lblVersionName.Text = " - 公测版 "+ Xamarin.Essentials.AppInfo.Version.ToString();
        }





        //——————————————导航栏：返回按钮——————————————
        async void ToolbarItem_Clicked(object sender, EventArgs e)
        {
            // Both back handlers pop the top modal page, which assumes this page was opened with
            // PushModalAsync.
            await Navigation.PopModalAsync();
        }
        async void BtnNavBack_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }

        async void btnServiceAgreement_Clicked(object sender, EventArgs e)
        {
            // The new page is pushed modally above this one, which stays on the stack beneath it.
            await Navigation.PushModalAsync(new ServiceAgreement());
        }

        async void btnPrivacyPolicy_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushModalAsync(new PrivacyPolicy());
        }

        async void btnUserFeedback_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushModalAsync(new UserFeedback());
        }

    }
}
