/*
 * Shows the goods page URL held in shared app state in a web view each time this modal page
 * appears, and clears that URL before closing the modal on back.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ObroTia.Global;
using Xamarin.Forms.Internals;
using Stormlion.PhotoBrowser;
using ImageCircle.Forms.Plugin.Abstractions;
using Xamarin.Essentials;
using LeoJHarris.FormsPlugin.Abstractions;

namespace ObroTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GoodsDetail : ContentPage
    {
        public void LoadGoodsH5()
        {
            webView.Source = AppGlobalState.CurrGoodsH5URL;
        }

        public GoodsDetail()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            LoadGoodsH5();
        }

        async void BtnNavBack_Clicked(object sender, EventArgs e)
        {
            // Cleared before the pop, so a later appearance shows nothing unless a new URL is set
            // first.
            AppGlobalState.CurrGoodsH5URL = string.Empty;
            await this.Navigation.PopModalAsync();
        }
    }
}
