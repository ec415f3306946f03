/*
 * Loads the logged-in user's profile into a settings page and saves edits back to the server. The
 * constructor reads the user ID from Preferences, fetches the profile through
 * WebAPI.CallGetWebAPI, and fills in the avatar, nickname, login name, birthday, labels and gender
 * buttons. The gender buttons keep G_Gender in step with their highlight colors. The save handler
 * posts every field along with the stored phone number, then copies nickname, gender and labels
 * into Preferences. Typing a login name checks on the server whether it is taken, and tapping the
 * avatar picks a photo, uploads it as multipart form data, records its generated name and
 * broadcasts a change message.
 */
using System;
using System.Net.Http;
using System.Net.Mime;
using Newtonsoft.Json.Linq;
using ObroTia.Utils;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using Plugin.Media.Abstractions;
using Plugin.Media;
using System.IO;

namespace ObroTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingPersonalInfo : ContentPage
    {
        public SettingPersonalInfo()
        {
            InitializeComponent();
            btnNavBack.Source = ImageSource.FromResource("ObroTia.Images.circleleft.png");

            // btnIsOK starts hidden, and the text-changed handler below only sets its text, not
            // its visibility.
            btnIsOK.IsVisible = false;
            // Nothing is loaded unless Preferences flags a login; otherwise the page keeps its
            // XAML defaults.
            if (Preferences.Get("UserLogin",false))
            {
                string UserID = Preferences.Get("UserID","");
                try
                {
                    entNickName.Text = string.Empty;
                    entLabels.Text = string.Empty;
                    JObject jo = WebAPI.CallGetWebAPI("GetUserInfoDetail", "?UserID=" + UserID, "GET");
                    // The server keeps only the avatar's base name, so the full image address is
                    // built from the user ID, that name and ".jpg", the same naming the upload
                    // handler uses. With a stored avatar the upload button is hidden; otherwise a
                    // bundled default image is shown and the button appears.
                    if (!string.IsNullOrEmpty((string)jo["AvatarUrl"]))
                    {
                        UserHeadPic.Source = "http://pet.example/Upload/user/" + UserID + "/" + ((string)jo["AvatarUrl"]) + ".jpg";
                        btnUploadHeadPic.IsVisible = false;
                    }
                    else
                    {
                        UserHeadPic.Source="default_user.png";
                        btnUploadHeadPic.IsVisible = true;
                    }
                    entNickName.Text = (string)jo["NickName"];
                    // A login name already on the server is locked against editing, and only an
                    // empty string leaves the entry editable.
                    if ((string)jo["LoginName"] != "")
                    {
                        entLoginName.Text = (string)jo["LoginName"];
                        entLoginName.IsReadOnly = true;
                        entLoginName.IsEnabled = false;
                    }
                    else
                    {
                        entLoginName.Text = string.Empty;
                        entLoginName.IsReadOnly = false;
                        entLoginName.IsEnabled = true;
                    }
                    // DateTime.MinValue marks an unset birthday, which is replaced by today. A
                    // null or malformed value throws into the empty catch, so the fields after
                    // this point keep their defaults.
                    if (DateTime.Parse((string)jo["Birthday"]).Equals(DateTime.MinValue))
                    {
                        entBirthday.Date = DateTime.Today;
                    }
                    else
                    {
                        entBirthday.Date = DateTime.Parse((string)jo["Birthday"]);
                    }
                    entLabels.Text = (string)jo["Labels"];
                    G_Gender = (string)jo["Gender"];
                    // Only the exact values "男" and "女" restyle the buttons. Any other value keeps
                    // the XAML styling while G_Gender still holds that value and is sent on save.
                    if (G_Gender == "男")
                    {
                        btnMale.BackgroundColor = ColorConverters.FromHex("#97c5e3");
                        btnMale.TextColor = ColorConverters.FromHex("#FFFFFF");

                        btnFemale.BackgroundColor = ColorConverters.FromHex("#f0eeee");
                        btnFemale.TextColor = ColorConverters.FromHex("#777876");
                    }
                    if (G_Gender == "女")
                    {
                        btnMale.BackgroundColor = ColorConverters.FromHex("#f0eeee");
                        btnMale.TextColor = ColorConverters.FromHex("#777876");

                        btnFemale.BackgroundColor = ColorConverters.FromHex("#97c5e3");
                        btnFemale.TextColor = ColorConverters.FromHex("#FFFFFF");
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Holds the gender sent on save. The initializer runs before the constructor body, so the
        /// value is "男" unless the server returns another value or a gender button is tapped.
        /// </summary>
        string G_Gender = "男";

        protected override void OnAppearing()
        {
            bool UserLogin = Preferences.Get("UserLogin", false);
        }

        private async void ToolbarItem_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }

        private async void BtnNavBack_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }

        /// <summary>
        /// The selected button gets a blue background with white text and the other gets grey. The
        /// same pair of color sets appears in the constructor, so both places must change together.
        /// </summary>
        private void BtnMale_Clicked(object sender, EventArgs e)
        {
            G_Gender = "男";
            btnMale.BackgroundColor = ColorConverters.FromHex("#97c5e3");
            btnMale.TextColor = ColorConverters.FromHex("#FFFFFF");

            btnFemale.BackgroundColor = ColorConverters.FromHex("#f0eeee");
            btnFemale.TextColor = ColorConverters.FromHex("#777876");
        }

        private void BtnFemale_Clicked(object sender, EventArgs e)
        {
            G_Gender = "女";
            btnMale.BackgroundColor = ColorConverters.FromHex("#f0eeee");
            btnMale.TextColor = ColorConverters.FromHex("#777876");

            btnFemale.BackgroundColor = ColorConverters.FromHex("#97c5e3");
            btnFemale.TextColor = ColorConverters.FromHex("#FFFFFF");
        }

        /// <summary>
        /// Only a blank nickname stops the save; blank labels fall back to a fixed placeholder
        /// text.
        /// </summary>
        private async void BtnSaveInfo_Clicked(object sender, EventArgs e)
        {
            if (entNickName.Text.Trim() == "")
            {
                DisplayAlert("提示", "昵称是一定要填滴", "知道了");
                return;
            }
                string strNickName = entNickName.Text.Trim();
                string sGender = G_Gender;
                // The birthday is sent as a short date string in the device's current culture, and
                // the constructor reads it back with DateTime.Parse.
                string sBirthday = entBirthday.Date.ToShortDateString();
                string sLabels = string.Empty;
                if (entLabels.Text.Trim() == "")
                {
                    sLabels = "这人不一定很懒，可还是什么都没写";
                }
                else
                {
                    sLabels = entLabels.Text.Trim();
                }
                string LoginName = entLoginName.Text.Trim();
                // SaveUserInfo identifies the user by the phone number stored in Preferences, not
                // by the user ID.
                string PhoneNumber = Preferences.Get("LoginUser_PhoneNumber", "");

                JObject jparam = new JObject();
                jparam.Add("PhoneNumber", PhoneNumber);
                jparam.Add("NickName", strNickName);
                jparam.Add("Gender", sGender);
                jparam.Add("Birthday", sBirthday);
                jparam.Add("Labels", sLabels);
                jparam.Add("LoginName", LoginName);
                JObject jo = WebAPI.CallPostWebAPI("SaveUserInfo", "POST", jparam);
                // Preferences are updated and the page closed only when IsSuccess is true; a false
                // result leaves the page open with no message.
                if ((bool)jo["IsSuccess"])
                {
                    Preferences.Set("NickName", strNickName);
                    Preferences.Set("Gender", sGender);
                    Preferences.Set("Labels", sLabels);

                    string strUserID = Preferences.Get("UserID", "");

                    DisplayAlert("提示", "信息已保存完毕", "知道了");

                    await Navigation.PopModalAsync(true);
                }
        }

        /// <summary>
        /// Each change that leaves non-blank text sends a LoginNameExists request. "×" marks a name
        /// already taken and "√" a free one, while clearing the entry leaves the last mark in
        /// place.
        /// </summary>
        private void EntLoginName_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (entLoginName.Text.Trim() != "")
            {
                JObject jparam = new JObject();
                jparam.Add("LoginName", entLoginName.Text.Trim());
                JObject jo = WebAPI.CallPostWebAPI("LoginNameExists", "POST", jparam);
                if ((bool)jo["IsExists"])
                {
                    btnIsOK.Text = "×";
                }
                else
                {
                    btnIsOK.Text = "√";
                }
            }
        }

        /// <summary>
        /// Holds the most recently picked photo; within this file it is set only by the avatar
        /// handler.
        /// </summary>
        public MediaFile pickFile1;
        private async void UserHeadPic_Clicked(object sender, EventArgs e)
        {
            if (!CrossMedia.Current.IsPickPhotoSupported)
            {
                await DisplayAlert("错误提示", "未获得权限读取相册", "确认");
                return;
            }
            // Photos are scaled so that the longer side is at most 400 pixels and recompressed at
            // quality 80 before upload.
            var mediaOptions = new PickMediaOptions()
            {
                PhotoSize = PhotoSize.MaxWidthHeight,
                MaxWidthHeight=400,
                CompressionQuality=80,
                SaveMetaData=true,
                RotateImage=true
            };
            var selectedImageFile = await CrossMedia.Current.PickPhotoAsync(mediaOptions);
            if (selectedImageFile == null)
            {
                return;
            }
            pickFile1 = selectedImageFile;
            if (pickFile1 != null)
            {
                // The local file is shown at once as a preview, then replaced by the server
                // address after a successful upload.
                UserHeadPic.Source=selectedImageFile.Path;
                // The current tick count becomes the image's base name, so each upload gets a new
                // name, and the same value is later saved as AvatarUrl.
                string strPicName = DateTime.Now.Ticks.ToString();
                var httpClient = new HttpClient();
                var form = new MultipartFormDataContent();
                var file = new StreamContent(pickFile1.GetStream());
                file.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
                file.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("form-data");
                file.Headers.ContentDisposition.FileName = strPicName + ".jpg"; //上传到服务器端的文件名称
                form.Add(file);

                string strUserID = Preferences.Get("UserID", "");
                // The PicDir form field names the per-user folder on the server where the file is
                // stored.
                var picDir = new StringContent("user/"+ strUserID);    //自己服务器的文件夹名称
                form.Add(picDir, "PicDir");
                var response = await httpClient.PostAsync(App.WebAPIURL + "UploadHeadPic/", form);
                // When the upload fails, the local preview stays on screen and no avatar name is
                // saved.
                if (!response.IsSuccessStatusCode)
                {
                    await DisplayAlert("提示", "头像上传失败，请稍后再试", "知道了");
                    return;
                }

                UserHeadPic.Source = "http://pet.example/Upload/user/" + strUserID + "/" + strPicName + ".jpg";

                string PhoneNumber = Preferences.Get("LoginUser_PhoneNumber", "");
                JObject jparam = new JObject();
                jparam.Add("PhoneNumber", PhoneNumber);
                jparam.Add("AvatarUrl",strPicName);
                // The new name is registered against the phone number. On success it is cached and
                // "UserHeadPicChanged" is sent through MessagingCenter so that subscribed pages
                // can refresh. A false result is silent, and the image shown still points to the
                // uploaded file.
                JObject jo = WebAPI.CallPostWebAPI("SaveUserAvatarUrl", "POST", jparam);
                if ((bool)jo["IsSuccess"])
                {
                    Preferences.Set("AvatarUrl", strPicName);

                    MessagingCenter.Send(this, "UserHeadPicChanged");
                }
            }
        }

    }
}
