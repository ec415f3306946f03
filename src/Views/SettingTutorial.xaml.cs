/*
 * Code-behind for a compiled XAML page whose back-button handler dismisses it from the modal
 * navigation stack.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObroTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingTutorial : ContentPage
    {
        public SettingTutorial()
        {
            InitializeComponent();
        }

        private async void BtnNavBack_Clicked(object sender, EventArgs e)
        {
            // Pops the topmost modal page, so this assumes the page was opened with
            // PushModalAsync.
            await Navigation.PopModalAsync();
        }
    }
}
