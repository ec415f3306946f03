/*
 * Lets a signed-in user view and edit their profile: nickname, login name, birthday, labels,
 * gender and avatar. The constructor loads the profile from the web API into the controls and
 * subscribes to two messages, one from the gender popup and one from the cropping page. Save posts
 * the edited values and, on success, caches some of them in Preferences before closing. The avatar
 * goes through the photo picker, then a shared stream in AppGlobalState, then the cropping page,
 * which reports back through the avatar message.
 */
using ObroTia.Global;
using ObroTia.Utils;
using Newtonsoft.Json.Linq;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.Exceptions;
using Plugin.Media;

using System;


using System.Net.Http;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObroTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingPersonalInfoCrop : ContentPage
    {
        public Plugin.Media.Abstractions.MediaFile pickFile1 = null;
        /// <summary>
        /// Starting gender, which stays in place if the user is not signed in or loading fails
        /// before the gender is read; save sends this field, not the label.
        /// </summary>
        string G_Gender = "男";
        public SettingPersonalInfoCrop()
        {
            InitializeComponent();
            btnNavBack.Source = ImageSource.FromResource("ObroTia.Images.circleleft.png");
            // The handler reads the new gender from AppGlobalState rather than from the message.
            // G_Gender is updated too, so a later save sends the choice.
            MessagingCenter.Subscribe<ObroTia.Popup.PopupPickerUserGender>(this, "UserGenderChanged", (sender) => {
                lblGender.Text = AppGlobalState.CurrUserGender;
                G_Gender = AppGlobalState.CurrUserGender;
            });
            // After cropping, the profile is fetched again to find the new avatar name. If it
            // comes back empty, the current image is left unchanged.
            MessagingCenter.Subscribe<PhotoCroppingPage>(this, "UserHeadPicChanged", (sender) => {
                //刷新头像显示
                string UserID = Preferences.Get("UserID", "");
                JObject jsonDetail = WebAPI.CallGetWebAPI("GetUserInfoDetail", "?UserID=" + UserID, "GET");
                if (!string.IsNullOrEmpty((string)jsonDetail["AvatarUrl"]))
                {
                    UserHeadPic.Source = "http://pet.example/Upload/user/" + UserID + "/" + (string)jsonDetail["AvatarUrl"] + ".jpg";
                    btnUploadHeadPic.IsVisible = false;
                }
            });

            if (Preferences.Get("UserLogin", false))
            {
                string UserID = Preferences.Get("UserID", "");
                // A failure while loading leaves every field after the failing step at its default,
                // so it is shown and saving is turned off, lest the defaults overwrite the profile.
                try
                {
                    // Cleared before the request, so a failed load leaves these boxes empty rather
                    // than holding earlier text.
                    entNickName.Text = string.Empty;
                    entLabels.Text = string.Empty;
                    JObject jsonDetail = WebAPI.CallGetWebAPI("GetUserInfoDetail", "?UserID=" + UserID, "GET");
                    if (!string.IsNullOrEmpty((string)jsonDetail["AvatarUrl"]))
                    {
                        UserHeadPic.Source = "http://pet.example/Upload/user/" + UserID + "/" + (string)jsonDetail["AvatarUrl"] + ".jpg";
                        btnUploadHeadPic.IsVisible = false;
                    }
                    else
                    {
                        UserHeadPic.Source = "default_user.png";
                        btnUploadHeadPic.IsVisible = true;
                    }
                    entNickName.Text = (string)jsonDetail["NickName"];
                    // Only an empty string is turned into String.Empty here; any other value,
                    // including a missing one, is copied as is.
                    if ((string)jsonDetail["LoginName"] != "")
                    {
                        entLoginName.Text = (string)jsonDetail["LoginName"];
                    }
                    else
                    {
                        entLoginName.Text = string.Empty;
                    }
                    // A stored minimum date stands for "no birthday" and shows today instead. An
                    // unparsable or missing value throws and is handled by the catch below.
                    if (DateTime.Parse((string)jsonDetail["Birthday"]).Equals(DateTime.MinValue))
                    {
                        entBirthday.Date = DateTime.Today;
                    }
                    else
                    {
                        entBirthday.Date = DateTime.Parse((string)jsonDetail["Birthday"]);
                    }
                    entLabels.Text = (string)jsonDetail["Labels"];
                    G_Gender = (string)jsonDetail["Gender"];
                    lblGender.Text = G_Gender;
                }
                catch
                {
                    btnSaveInfo.IsEnabled = false;
                    DisplayAlert("提示", "个人资料读取失败，请稍后再试", "知道了");
                }
            }
        }
        protected override void OnAppearing()
        {
            bool userLogin = Preferences.Get("UserLogin", false);
        }
        //返回按钮单击事件
        async void ToolbarItem_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }
        async void BtnNavBack_Clicked(object sender, EventArgs e)//返回按钮单击事件
        {
            await Navigation.PopModalAsync();
        }
        async void BtnSaveInfo_Clicked(object sender, EventArgs e)
        {
            // A blank or all-space nickname stops the save before any request is made.
            if (entNickName.Text.Trim() == "")
            {
                DisplayAlert("提示", "昵称是一定要填滴", "知道了");
                return;
            }
            string NickName = entNickName.Text.Trim();
            string Gender = G_Gender;
            // The date is sent as text in the device's current culture short-date format.
            string Birthday = entBirthday.Date.ToShortDateString();
            string Labels = string.Empty;
            // Blank labels are replaced by fixed placeholder text, which is what gets saved and
            // cached.
            if (entLabels.Text.Trim() == "")
            {
                Labels = "这人不一定很懒，可还是什么都没写";
            }
            else
            {
                Labels = entLabels.Text.Trim();
            }
            string LoginName = entLoginName.Text.Trim();

            // The saved phone number, not the UserID, identifies the account to the save call.
            string UserPhoneNumber = Preferences.Get("LoginUser_PhoneNumber", "");

            JObject jsonPara = new JObject();
            jsonPara.Add("PhoneNumber", UserPhoneNumber);
            jsonPara.Add("NickName", NickName);
            jsonPara.Add("Gender", Gender);
            jsonPara.Add("Birthday", Birthday);
            jsonPara.Add("Labels", Labels);
            jsonPara.Add("LoginName", LoginName);

            // If IsSuccess is false, nothing is shown and the page stays open with the user's
            // edits intact.
            JObject json = WebAPI.CallPostWebAPI("SaveUserInfo", "POST", jsonPara);

            //如果更改成功
            if ((bool)json["IsSuccess"])
            {
                //更新本地昵称
                Preferences.Set("NickName", NickName);
                Preferences.Set("Gender", Gender);
                Preferences.Set("Labels", Labels);
                string UserID = Preferences.Get("UserID", "");

                //返回到主界面
                await Navigation.PopModalAsync(true);
            }
        }
        async void UserHeadPic_Clicked(object sender, EventArgs e)
        {
            // Stops with an alert when the device cannot pick photos.
            if (!CrossMedia.Current.IsPickPhotoSupported)
            {
                await DisplayAlert("错误提示", "未获得权限读取相册", "确认");
                return;
            }
            // The picked photo is resized so its longer side is at most 400 pixels, compressed at
            // quality 80, and rotated upright.
            var file = await CrossMedia.Current.PickPhotoAsync(new Plugin.Media.Abstractions.PickMediaOptions
            {
                PhotoSize = Plugin.Media.Abstractions.PhotoSize.MaxWidthHeight,
                //影响质量
                MaxWidthHeight = 400,
                CompressionQuality = 80,
                SaveMetaData = true,
                RotateImage = true
            });
            // A cancelled pick returns null and changes nothing.
            if (file == null)
                return;
            pickFile1 = file;
            if (pickFile1 != null)
            {
                // The stream is stored in a shared static before the cropping page is pushed, so
                // it is already set when that page opens.
                AppGlobalState.G_UserHeadPicStream = new StreamContent(pickFile1.GetStreamWithImageRotatedForExternalStorage());
                //图片裁切部分
                await this.Navigation.PushModalAsync(new PhotoCroppingPage());
            }
        }

        async void popupGender_Clicked(object sender, EventArgs e)
        {
            // The popup's choice comes back through the UserGenderChanged message subscribed to in
            // the constructor.
            await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync(new ObroTia.Popup.PopupPickerUserGender(), true);
        }
    }
}
