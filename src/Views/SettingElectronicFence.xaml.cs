/*
 * Settings page that switches an electronic fence on or off and sets its radius in metres, keeping
 * both in Preferences as a flag and a string. When a login phone number is stored, each change is
 * also posted to the UpdateUserElectronicFenceRadius web API. The switch handler enables or
 * disables the radius control and stores "0" as the radius when the fence is off. After each
 * toggle it sends "ElectronicFenceChanged" through MessagingCenter for subscribers.
 */
using Newtonsoft.Json.Linq;
using System;
using ObroTia.Utils;
using ObroTia.Views;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace ObroTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingElectronicFence : ContentPage
    {
        public SettingElectronicFence()
        {
            InitializeComponent();
            // The switch state is restored from the saved flag, which defaults to off.
            if (Preferences.Get("ElectronicFence", false) == true)
            {
                swElectronicFence.On = true;
            }
            else
            {
                swElectronicFence.On = false;
            }
        }

        /// <summary>
        /// 页面显示事件
        /// </summary>
        protected override async void OnAppearing()
        {
            if (Preferences.Get("ElectronicFence", false) == true)
            {
                swElectronicFence.On = true;
                // The radius is only shown when the fence is on; the default "50" applies when
                // nothing has been saved yet.
                string radius = Preferences.Get("ElectronicFenceRadius", "50");
                lblRadius.Text = radius+ "米";
                // The stored text is always written from a rounded slider value, so int.Parse sees
                // whole numbers such as "50".
                sldRadius.Value = int.Parse(radius);
            }
            else
            {
                swElectronicFence.On = false;
            }
        }

        /// <summary>
        /// 返回按钮点击事件
        /// </summary>
        private async void ToolbarItem_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }

        /// <summary>
        /// 返回按钮点击事件
        /// </summary>
        private async void BtnNavBack_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }

        /// <summary>
        /// 开关改变事件
        /// </summary>
        private void swElectronicFence_OnChanged(object sender, ToggledEventArgs e)
        {
            if (swElectronicFence.On == true)
            {
                Preferences.Set("ElectronicFence", true);
                vcRadius.IsEnabled = true;
                string radius = Preferences.Get("ElectronicFenceRadius", "50");
                // Turning the fence off stores "0", so turning it back on starts again from the
                // default of 50 metres instead.
                if(radius=="0")
                {
                    radius = "50";
                }
                Preferences.Set("ElectronicFenceRadius", radius);
                // A change of value here also raises the slider's ValueChanged, which saves and
                // posts the radius again.
                sldRadius.Value = int.Parse(radius);

                // The server is only told when a user phone number has been saved; otherwise the
                // change stays local.
                string phonenuber = Preferences.Get("LoginUser_PhoneNumber", "");
                if (!string.IsNullOrEmpty(phonenuber))
                {
                    JObject obj = new JObject();
                    obj.Add("PhoneNumber", phonenuber);
                    obj.Add("ElectronicFenceRadius", radius);
                    // Sends the phone number and the radius string, then reads the response's
                    // IsSuccess field as a bool.
                    Boolean bresult = (bool)WebAPI.CallPostWebAPI("UpdateUserElectronicFenceRadius", "POST", obj)["IsSuccess"];
                }
            }
            else
            {
                Preferences.Set("ElectronicFence", false);
                vcRadius.IsEnabled = false;
                Preferences.Set("ElectronicFenceRadius", "0");
                string phonenuber = Preferences.Get("LoginUser_PhoneNumber", "");
                if (!string.IsNullOrEmpty(phonenuber))
                {
                    JObject obj = new JObject();
                    obj.Add("PhoneNumber", phonenuber);
                    obj.Add("ElectronicFenceRadius", "0");
                    Boolean bresult = (bool)WebAPI.CallPostWebAPI("UpdateUserElectronicFenceRadius", "POST", obj)["IsSuccess"];
                }
            }
            // Sent after either branch, so listeners hear about every toggle.
            MessagingCenter.Send<SettingElectronicFence>(this, "ElectronicFenceChanged");
        }

        private void SldRadius_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            // The slider value is rounded to whole metres, for example 49.6 becomes "50" and the
            // label shows "50米".
            string radius = Math.Round(sldRadius.Value).ToString();
            lblRadius.Text =radius + "米";
            Preferences.Set("ElectronicFenceRadius", radius);

            string phonenuber = Preferences.Get("LoginUser_PhoneNumber", "");
            if (!string.IsNullOrEmpty(phonenuber))
            {
                JObject obj = new JObject();
                obj.Add("PhoneNumber", phonenuber);
                obj.Add("ElectronicFenceRadius", radius);
                Boolean bresult = (bool)WebAPI.CallPostWebAPI("UpdateUserElectronicFenceRadius", "POST", obj)["IsSuccess"];
            }

        }
    }
}
