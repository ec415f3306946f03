/*
 * A modal content page whose two back handlers each read the Xamarin.Essentials network state and
 * then close the page by popping it off the modal stack.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

namespace ObroTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NoNetwork : ContentPage
    {
        public NoNetwork()
        {
            // Builds the controls from the XAML, which the XamlCompilation attribute compiles
            // ahead of time.
            InitializeComponent();

        }


        /// <summary>
        /// 点击顶部 头部的返回按钮时
        /// </summary>
        private async void ToolbarItem_Clicked(object sender, EventArgs e)
        {
            IsNetworkAvailable();
            // PopModalAsync closes the top modal page, so this page must have been opened modally.
            await Navigation.PopModalAsync();
        }
        /// <summary>
        /// 点击左上角的
        /// </summary>
        private async void BtnNavBack_Clicked(object sender, EventArgs e)
        {
            IsNetworkAvailable();
            await Navigation.PopModalAsync();

        }
        private void IsNetworkAvailable()
        {
            var current = Xamarin.Essentials.Connectivity.NetworkAccess;
        }
    }
}
