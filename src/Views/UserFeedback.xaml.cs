/*
 * A modal feedback page: the constructor clears the text editor and loads the stored phone number
 * and login name from Preferences. Both buttons close the page with PopModalAsync, and the OK
 * button first waits for a confirmation alert to be dismissed. The page must have been pushed
 * modally, since both handlers pop the modal stack.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Plugin.Media.Abstractions;
using Xamarin.Essentials;
using static Xamarin.Essentials.Permissions;
using SkiaSharp.Views.Forms;
using System.Timers;

using SkiaSharp;

using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using Stormlion.PhotoBrowser;

namespace ObroTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UserFeedback : ContentPage
    {
        #region 变量和参数设置

        #endregion

        #region 界面初始化、事件函数等等

        /// <summary>
        /// These stay empty until the constructor reads Preferences, and remain empty if the key
        /// was never saved, because "" is the default.
        /// </summary>
        string G_PhoneNumber = string.Empty; //手机号码
        string G_LoginName = string.Empty; //登录名

        public UserFeedback()
        {
            // This must run first so that edtMomentsText, created from the XAML, exists before it
            // is cleared.
            InitializeComponent();

            //初始化一些变量和参数
            {
                edtMomentsText.Text = string.Empty;

                G_PhoneNumber = Preferences.Get("LoginUser_PhoneNumber", "");
                G_LoginName = Preferences.Get("LoginName", "");
            }
        }


        /// <summary>
        /// 界面显示的时候
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        /// <summary>
        /// 返回按钮
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void BtnNavBack_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }

        /// <summary>
        /// 提交
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void BtnOK_Clicked(object sender, EventArgs e)
        {
            await DisplayAlert("提示", "您的反馈意见已提交！", "知道了");
            // This runs only after the user dismisses the alert, because DisplayAlert is awaited.
            await Navigation.PopModalAsync();
        }




        #endregion
    }




}
