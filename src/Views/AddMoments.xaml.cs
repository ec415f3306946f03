/*
 * Builds a post from a text and up to three gallery photos, each held in its own fixed slot.
 * Publishing checks that there is text and at least one photo, then uploads each photo under a
 * fresh GUID name. It posts the text and the joined names to the AddMoments web API. On success it
 * enables AppGlobalState.pTimerNewMomentsAdded and closes the modal page.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

using Newtonsoft.Json.Linq;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

using Plugin.Media;
using Plugin.Media.Abstractions;

using ObroTia.Global;

namespace ObroTia.Views
{
    /// <summary>
    /// 发布动态：一段文字和一到三张照片。FriendsCircle pushes it modally; after a post the feed
    /// loads the new moment through AppGlobalState.pTimerNewMomentsAdded.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddMoments : ContentPage
    {
        // 三个图片位置选中的照片，没选的是null
        MediaFile[] pickFiles = new MediaFile[3];

        public AddMoments()
        {
            InitializeComponent();

            // The editor starts with a non-null text, so the Trim in BtnPublish_Clicked always has
            // a string to work on.
            edtMomentsText.Text = string.Empty;
        }

        /// <summary>
        /// 返回按钮
        /// </summary>
        private async void BtnNavBack_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }

        /// <summary>
        /// 点一个图片位置，从相册选一张照片放进去（再点就换一张）
        /// </summary>
        private async void ImgbtnPic_Clicked(object sender, EventArgs e)
        {
            if (!CrossMedia.Current.IsPickPhotoSupported)
            {
                await DisplayAlert("错误提示", "未获得权限读取相册", "确认");
                return;
            }

            // The photo is scaled so its longer side is at most 800 px, saved at quality 80 with
            // metadata, and rotated upright.
            MediaFile file = await CrossMedia.Current.PickPhotoAsync(
                new PickMediaOptions
                {
                    PhotoSize = PhotoSize.MaxWidthHeight,
                    MaxWidthHeight = 800,
                    CompressionQuality = 80,
                    SaveMetaData = true,
                    RotateImage = true
                });
            // When picking is cancelled, the slot keeps whatever it held before.
            if (file == null)
                return;

            ImageButton imgbtnPic = sender as ImageButton;
            // Any sender other than buttons 1 and 2 maps to slot 2.
            int index = imgbtnPic == imgbtnPic1 ? 0 : (imgbtnPic == imgbtnPic2 ? 1 : 2);
            pickFiles[index] = file;
            imgbtnPic.Source = file.Path;
        }

        /// <summary>
        /// 发布
        /// </summary>
        private async void BtnPublish_Clicked(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(edtMomentsText.Text))
            {
                await DisplayAlert("提示", "说点什么吧!", "知道了");
                return;
            }

            if (pickFiles[0] == null && pickFiles[1] == null && pickFiles[2] == null)
            {
                await DisplayAlert("提示", "至少选一张照片吧!", "知道了");
                return;
            }

            // "name1|name2|": each picture is upload/moments/{name}.jpg on the server
            string strMomentsPics = string.Empty;
            // Slots are uploaded one after another in order, and empty slots are skipped. For
            // example, photos in slots 0 and 2 give "a|c|", with one trailing '|'.
            foreach (MediaFile file in pickFiles)
            {
                if (file == null)
                    continue;

                strMomentsPics += await UploadMomentsPic(file) + "|";
            }

            JObject jParam = new JObject();
            jParam.Add("PhoneNumber", Preferences.Get("LoginUser_PhoneNumber", ""));
            jParam.Add("LoginName", Preferences.Get("LoginName", ""));
            jParam.Add("MomentsText", edtMomentsText.Text.Trim());
            jParam.Add("MomentsPics", strMomentsPics);

            JObject jResult = ObroTia.Utils.WebAPI.CallPostWebAPI("AddMoments", "POST", jParam);
            // IsSuccess must be present and boolean, or the cast throws.
            if ((bool)jResult["IsSuccess"])
            {
                // FriendsCircle loads the new moment when this timer fires
                AppGlobalState.pTimerNewMomentsAdded.Enabled = true;
                await Navigation.PopModalAsync();
            }
            else
            {
                await DisplayAlert("提示", "发布失败，请稍后再试", "知道了");
            }
        }

        /// <summary>
        /// Uploads one picture as {Guid}.jpg into upload/moments; returns the name without .jpg.
        /// </summary>
        private async Task<string> UploadMomentsPic(MediaFile file)
        {
            // A new GUID per picture keeps uploaded names from colliding.
            string strPicName = Guid.NewGuid().ToString();

            HttpClient httpClient = new HttpClient();

            MultipartFormDataContent form = new MultipartFormDataContent();

            StreamContent picData = new StreamContent(file.GetStream());
            picData.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            picData.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data");
            picData.Headers.ContentDisposition.FileName = strPicName + ".jpg";
            form.Add(picData);

            // The PicDir field "moments" chooses the server directory for the file.
            StringContent picDir = new StringContent("moments");
            form.Add(picDir, "PicDir");

            await httpClient.PostAsync(App.WebAPIURL + "UploadHeadPic/", form);
            return strPicName;
        }
    }
}
