/*
 * Code-behind for a page whose buttons open the Tracks page modally and switch the app-wide
 * StealthOnMap setting on or off.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ObroTia.Global;
using ObroTia.Models;
using Newtonsoft.Json;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using Plugin.Media;
using Plugin.Permissions.Abstractions;
using Plugin.Permissions;
using Xamarin.Essentials;
using Rg.Plugins.Popup.Services;
using Plugin.BLE.Abstractions.Contracts;
using Stormlion.PhotoBrowser;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using AiForms.Effects;
using SkiaSharp;
using SkiaSharp.Views.Forms;

namespace ObroTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HybridWebViewPage : ContentPage
    {
        public HybridWebViewPage()
        {
            // Builds the controls declared in the page's XAML, so it has to run before any of them
            // are used.
            InitializeComponent();
        }

        private async void BtnTracks_Clicked(object sender, EventArgs e)
        {

            // The await finishes once the modal push does, not when Tracks is closed.
            await Navigation.PushModalAsync(new Tracks());

        }


        private void BtnInvisible_Clicked(object sender, EventArgs e)
        {
            // Each tap flips the shared flag: true becomes false and false becomes true.
            if (AppGlobalState.StealthOnMap)
            {
                AppGlobalState.StealthOnMap = false;
            }
            else
            {
                AppGlobalState.StealthOnMap = true;
            }
        }

        private void ButtonCloseTips_Clicked(object sender, EventArgs e)
        {
        }
    }
}
