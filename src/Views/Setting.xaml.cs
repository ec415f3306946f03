/*
 * Builds the settings page: it shows the user's avatar and the current electronic-fence and
 * position-frequency settings, keeps them current through MessagingCenter messages from other
 * pages, and opens modal sub-pages from its buttons. All displayed state comes from the
 * Preferences keys UserLogin, UserID, AvatarUrl, ElectronicFence and LowPowerMode, which other
 * pages write before they send their messages. The constructor fills the controls once and
 * registers the subscriptions. The handlers then re-read Preferences instead of taking values from
 * the message. A global counter in AppGlobalState limits the no-network page to one open instance.
 */
using System;
using System.Threading.Tasks;
using ObroTia.Global;
using ObroTia.Models;
using ObroTia.Utils;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObroTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Setting : ContentPage
    {
        // no network
        async Task OpenPageNoNetwork()
        {
            // The no-network page opens only while the shared counter is below 1. The first call
            // raises it to 1, so later calls from this page, or from any other code that checks
            // the same counter, push nothing more.
            if (AppGlobalState.NoNetworkPageOpenNum < 1)
            {
                // The counter is raised before the push is awaited, so a second call made while
                // the page is still opening already sees 1.
                AppGlobalState.NoNetworkPageOpenNum += 1;
                await Navigation.PushModalAsync(new NoNetwork());
            }
        }

        public Setting()
        {
            InitializeComponent();
            // The network check runs before the labels are filled. The constructor keeps filling
            // them while the modal page opens.
            if (!Utils.NetworkUtils.IsNetworkAvailable()) OpenPageNoNetwork();
                // Avatar and labels are set only for a logged-in user. Otherwise the controls keep
                // their XAML values until a UserLogin message arrives.
                if (Preferences.Get("UserLogin", false) == true)
            {
                String userId = Preferences.Get("UserID", "");
                String imgPath = Preferences.Get("AvatarUrl", "");
                // A non-empty AvatarUrl builds a server image path from the user ID and the avatar
                // name plus ".jpg". For example, UserID "7" and AvatarUrl "a1" give
                // ".../7/a1.jpg". A missing or empty AvatarUrl falls back to the bundled
                // default_user.png.
                if (!String.IsNullOrEmpty(imgPath))
                {
                    btnMyHead.Source = "http://pet.example/upload/user/" + userId + "/" + imgPath + ".jpg";
                }
                else
                {
                    btnMyHead.Source = "default_user.png";
                }

                // 电子围栏
                if (Preferences.Get("ElectronicFence", false) == true)
                {
                    lblElectronicFence.Text = "开启";
                }
                else
                {
                    lblElectronicFence.Text = "关闭";
                }

                // 定位频率
                if (Preferences.Get("LowPowerMode", false) == true)
                {
                    lblPositionFrequency.Text = "省电模式";
                }
                else
                {
                    lblPositionFrequency.Text = "正常模式";
                }

                // 电子围栏
                if (Preferences.Get("ElectronicFence", false) == true)
                {
                    lblElectronicFence.Text = "开启";
                }
                else
                {
                    lblElectronicFence.Text = "关闭";
                }
            }

            // After a login the page may already exist with blank controls, so this handler
            // repeats the constructor's logged-in refresh.
            MessagingCenter.Subscribe<UserLogin>(this, "UserLogin", (sender) =>
            {
                String userId = Preferences.Get("UserID", "");
                String imgPath = Preferences.Get("AvatarUrl", "");
                if (!String.IsNullOrEmpty(imgPath))
                {
                    btnMyHead.Source = "http://pet.example/upload/user/" + userId + "/" + imgPath + ".jpg";
                }
                else
                {
                    btnMyHead.Source = "default_user.png";
                }

                // 电子围栏
                if (Preferences.Get("ElectronicFence", false) == true)
                {
                    lblElectronicFence.Text = "开启";
                }
                else
                {
                    lblElectronicFence.Text = "关闭";
                }

                // 定位频率
                if (Preferences.Get("LowPowerMode", false) == true)
                {
                    lblPositionFrequency.Text = "省电模式";
                }
                else
                {
                    lblPositionFrequency.Text = "正常模式";
                }


                // 电子围栏
                if (Preferences.Get("ElectronicFence", false) == true)
                {
                    lblElectronicFence.Text = "开启";
                }
                else
                {
                    lblElectronicFence.Text = "关闭";
                }

                Device.BeginInvokeOnMainThread(async () =>
                {

                });
            });

            // Both the personal-info page and the cropping page publish "UserHeadPicChanged".
            // MessagingCenter matches on the sender type as well as the message name, so each
            // sender needs its own subscription. Both rebuild the avatar path the same way.
            MessagingCenter.Subscribe<SettingPersonalInfo>(this, "UserHeadPicChanged", (sender) =>
            {
                String userId = Preferences.Get("UserID", "");
                String imgPath = Preferences.Get("AvatarUrl", "");
                if (!String.IsNullOrEmpty(imgPath))
                {
                    btnMyHead.Source = "http://pet.example/upload/user/" + userId + "/" + imgPath + ".jpg";
                }
                else
                {
                    btnMyHead.Source = "default_user.png";
                }
            });

            MessagingCenter.Subscribe<PhotoCroppingPage>(this, "UserHeadPicChanged", (sender) =>
            {
                String userId = Preferences.Get("UserID", "");
                String imgPath = Preferences.Get("AvatarUrl", "");
                if (!String.IsNullOrEmpty(imgPath))
                {
                    btnMyHead.Source = "http://pet.example/upload/user/" + userId + "/" + imgPath + ".jpg";
                }
                else
                {
                    btnMyHead.Source = "default_user.png";
                }
            });

            // Only the frequency label changes here. The handler reads LowPowerMode from
            // Preferences, which SettingPositionFrequency is expected to have saved before it
            // sends the message.
            MessagingCenter.Subscribe<SettingPositionFrequency>(this, "PositionFrequencyChanged", (sender) =>
            {
                if (Preferences.Get("LowPowerMode", false) == true)
                {
                    lblPositionFrequency.Text = "省电模式";
                }
                else
                {
                    lblPositionFrequency.Text = "正常模式";
                }
            });

            // Reads the ElectronicFence flag from Preferences and sets the enabled or disabled
            // label.
            MessagingCenter.Subscribe<SettingElectronicFence>(this, "ElectronicFenceChanged", (sender) =>
            {
                if (Preferences.Get("ElectronicFence", false) == true)
                {
                    lblElectronicFence.Text = "开启";
                }
                else
                {
                    lblElectronicFence.Text = "关闭";
                }
            });
        }

        /// <summary>
        /// Runs each time the page is shown, unlike the constructor. It checks connectivity only
        /// for logged-in users, and it shows an alert rather than opening the no-network page.
        /// </summary>
        protected async override void OnAppearing()
        {
            base.OnAppearing();

            // A missing UserLogin key counts as logged out, so no check is made.
            if (Preferences.Get("UserLogin", false) == false)
            {
                return;
            }

            if (Connectivity.NetworkAccess == NetworkAccess.None)
            {
                // NetworkAccess.None： 确认给定平台无可用的网络连接。
                await DisplayAlert("提示", "请确认您的手机是否已联网", "知道了");
            }
        }


        /// <summary>
        /// Both back handlers close the top modal page, which is this page when it was pushed
        /// modally.
        /// </summary>
        private async void ToolbarItem_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }
        private async void BtnNavBack_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }
        private async void BtnWalkRemindStatus_Clicked(object sender, EventArgs e)
        {
            // Each button handler pushes a new instance of its target page on every click.
            await Navigation.PushModalAsync(new SettingWalkRemindStatus());
        }
        private async void BtnVaccinationRemindStatus_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushModalAsync(new SettingVaccinationRemindStatus());
        }
        private async void BtnElectronicFence_Clicked(object sender, EventArgs e)
        {
            // SettingElectronicFence sends ElectronicFenceChanged, which updates the label here
            // through the subscription above.
            await Navigation.PushModalAsync(new SettingElectronicFence());
        }
        private async void BtnPositionFrequency_Clicked(object sender, EventArgs e)
        {
            // SettingPositionFrequency sends PositionFrequencyChanged, which updates the frequency
            // label here.
            await Navigation.PushModalAsync(new SettingPositionFrequency());
        }
        private async void BtnAccountSecurity_Clicked(object sender, EventArgs e)
        {
            // Account security opens the password reset page.
            await Navigation.PushModalAsync(new ResetPassword());
        }
        private async void BtnTutorial_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushModalAsync(new SettingTutorial());
        }
        private async void BtnAbout_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushModalAsync(new SettingAbout());
        }
        private async void BtnMyHead_Clicked(object sender, EventArgs e)
        {
            // Tapping the avatar opens the crop-based personal info page. The new picture comes
            // back through the UserHeadPicChanged subscriptions.
            await Navigation.PushModalAsync(new SettingPersonalInfoCrop());
        }
        private async void BtnPetList_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushModalAsync(new PetList());
        }
        private async void BtnFriendList_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushModalAsync(new FriendList());
        }
        private async void BtnMomentsList_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushModalAsync(new MomentsList());
        }
        private async void btnPrivacyPolicy_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushModalAsync(new PrivacyPolicy());
        }

    }
}
