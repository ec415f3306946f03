/*
 * Shows a web session list for the logged-in phone number and polls a web API on a shared global
 * timer. When the API returns a non-empty SelToID and no chat page is counted as open, it stops
 * the timer and opens a Chat page modally. The list URL is rebuilt in the constructor and again on
 * every appearance.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using ObroTia.Global;
using ObroTia.Utils;
using Newtonsoft.Json.Linq;

namespace ObroTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Msg : ContentPage
    {
        /// <summary>
        /// Refreshed from preferences in the constructor and in each OnAppearing.
        /// </summary>
        private string G_PhoneNumber = string.Empty;

        public Msg()
        {
            InitializeComponent();

            string phoneNumber = Preferences.Get("LoginUser_PhoneNumber", "");
            // An empty stored value is replaced by a fixed number, so the URL always carries a
            // phone number.
            if (phoneNumber == "") {
                phoneNumber = "13800000000";
            }
            G_PhoneNumber = phoneNumber;

            // Appending the current ticks makes each URL differ from the previous load.
            string webSite = "http://pet.example/TIM/SessList.aspx?PhoneNumber=" + G_PhoneNumber + "&V=" + DateTime.Now.Ticks.ToString();
            webView.Source = webSite;

            //设定计时器事件：触发DetectingTalk方法
            AppGlobalState.pTimerMsg.Elapsed += new System.Timers.ElapsedEventHandler(DetectingTalk);
            // The handler is added on every construction, so each Msg page adds one more
            // subscriber to the same shared timer.
            AppGlobalState.pTimerMsg.AutoReset = true;
            AppGlobalState.pTimerMsg.Enabled = true;
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();

            string phoneNumber = Preferences.Get("LoginUser_PhoneNumber", "");
            if (phoneNumber == "") {
                phoneNumber = "13800000000";
            }
            G_PhoneNumber = phoneNumber;

            string webSite = "http://pet.example/TIM/SessList.aspx?PhoneNumber=" + G_PhoneNumber + "&V=" + DateTime.Now.Ticks.ToString();
            webView.Source = webSite;
        }
        //检测会话
        private void DetectingTalk(object sender, System.Timers.ElapsedEventArgs e)
        {
            string PhoneNumber = Preferences.Get("LoginUser_PhoneNumber", "");

            string param = "?phoneNumber=" + PhoneNumber;
            // Unlike the page URL, this query gets no fallback number, so an empty preference
            // sends an empty phoneNumber.
            JObject target = WebAPI.CallGetWebAPI("GetSelToID", param, "GET");

            // UI navigation is marshalled to the main thread because the timer raises Elapsed
            // outside it.
            Device.BeginInvokeOnMainThread(async () =>
            {
                // The timer is disabled and the counter raised before the await, so later ticks
                // find ChatPageOpenNum at 1 and push no second Chat.
                if (target["SelToID"].ToString() != "" && AppGlobalState.ChatPageOpenNum<1)
                {
                    //停止计时器
                    AppGlobalState.pTimerMsg.Enabled = false;
                    AppGlobalState.ChatPageOpenNum = AppGlobalState.ChatPageOpenNum + 1;
                    await Navigation.PushModalAsync(new Chat());
                }
            });
        }

    }
}
