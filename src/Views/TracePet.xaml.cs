/*
 * Shows a server page in a web view and reloads it with the logged-in user's details each time the
 * page appears. When the user is logged in, the stored phone number and current pet ID are added
 * to the address, along with a value that changes on every call. The toolbar item and the back
 * button both close the page.
 */
using System;

using Xamarin.Forms;


using Plugin.Permissions;
using Plugin.Permissions.Abstractions;

using SkiaSharp;
using ButtonCircle.FormsPlugin.Abstractions;

using ImageCircle.Forms.Plugin.Abstractions;

using Stormlion.PhotoBrowser;


using System.Net.Sockets;




using LeoJHarris.FormsPlugin.Abstractions;





using System.Net.Http;


using Xamarin.Essentials;




using Newtonsoft.Json;
using Xamarin.Forms.MultiSelectListView;
using System.Net.NetworkInformation;

using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;

namespace ObroTia.Views
{
    public partial class TracePet : ContentPage
    {


        string G_PhoneNumber = string.Empty;
        string G_IMEI = string.Empty;



        public TracePet()
        {
            InitializeComponent();
            // Loads the page with no query values; OnAppearing replaces this source once a login
            // is stored.
            webView.Source = App.WebURL + "TracePet.aspx";
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            bool bLogin = Preferences.Get("UserLogin", false);
            // Without a login, the page keeps whatever source it already has.
            if (bLogin == false)
            {
                return;
            }

            

            string sCurrDeviceIMEI = Preferences.Get("CurrDeviceIMEI", "");


            G_IMEI = sCurrDeviceIMEI;


            string strPhoneNumber = Preferences.Get("LoginUser_PhoneNumber", "00000000000");

            string strPetID = Preferences.Get("CurrPetID", "00000000-0000-0000-0000-000000000000");
            string strToday = DateTime.Today.ToShortDateString();
            
            

            Device.BeginInvokeOnMainThread(() =>
            {
                // The tick count differs on each appearance, so every reload gets a distinct
                // address.
                webView.Source = App.WebURL + "TracePet.aspx?PhoneNumber="
                         + strPhoneNumber + "&PetID=" + strPetID 
                         + "&V=" + DateTime.Now.Ticks.ToString();

            });

        }

        /// <summary>
        /// Both handlers pop the modal stack, so this page must have been shown modally.
        /// </summary>
        private async void ToolbarItem_Clicked(System.Object sender, System.EventArgs e)
        {
            await Navigation.PopModalAsync();
        }

         
     
        private async void BtnNavBack_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();

        }



    }

}
