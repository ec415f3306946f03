/*
 * Shows and stores a low-power-mode setting for position frequency, shown as a modal page. The
 * constructor sets the switch from the saved preference, which defaults to false. Each toggle
 * writes the new value back and broadcasts "PositionFrequencyChanged" with this page as sender.
 * Both back controls close the modal.
 */
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObroTia.Views {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingPositionFrequency : ContentPage {
        public SettingPositionFrequency() {
            InitializeComponent();
            this.btnNavBack.Source = ImageSource.FromResource("ObroTia.Images.circleleft.png");
            if (Preferences.Get("LowPowerMode", false)) {
                swLowPowerMode.On = true;
            } else {
                swLowPowerMode.On = false;
            }
        }

        async void ToolbarItem_Clicked(System.Object sender, System.EventArgs e) {
            await Navigation.PopModalAsync();
        }

        async void BtnNavBack_Clicked(object sender, System.EventArgs e) {
            await Navigation.PopModalAsync();
        }

        void swLowPowerMode_OnChanged(object sender, ToggledEventArgs e) {
            if (swLowPowerMode.On) {
                Preferences.Set("LowPowerMode", true);
            } else {
                Preferences.Set("LowPowerMode", false);
            }

            // Sent after the preference is saved, so subscribers reading "LowPowerMode" see the
            // new value.
            MessagingCenter.Send(this, "PositionFrequencyChanged");
        }
    }
}
