/*
 * Lets the user crop a head picture and upload the result as their avatar. On appearing, the page
 * decodes the image held in the shared AppGlobalState.G_UserHeadPicStream and hosts a
 * PhotoCropperCanvasView over it. On Done, the cropped bitmap is encoded as JPEG, stored back into
 * that shared content and posted as a multipart upload. If the upload succeeds, the generated file
 * name is saved through SaveUserAvatarUrl, and the page announces "UserHeadPicChanged". The shared
 * stream content must therefore hold image data before this page appears.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using SkiaSharp;
using SkiaSharp.Views.Forms;

using Xamarin.Essentials;

using ObroTia.Utils;
using ObroTia.Global;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObroTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PhotoCroppingPage : ContentPage
    {
        /// <summary>
        /// Created in OnAppearing; btnDone_Clicked reads its CroppedBitmap.
        /// </summary>
        PhotoCropperCanvasView photoCropper;
        /// <summary>
        /// Assigned only in btnDone_Clicked; the paint handler draws whatever it holds.
        /// </summary>
        SKBitmap croppedBitmap;

        public PhotoCroppingPage()
        {
            InitializeComponent();

        }

        protected override async void OnAppearing()
        {
            SKBitmap bitmap;
            // Reads the whole shared content into bytes so SkiaSharp can decode it.
            bitmap = SKBitmap.Decode(await AppGlobalState.G_UserHeadPicStream.ReadAsByteArrayAsync());
            photoCropper = new PhotoCropperCanvasView(bitmap, 1f);
            canvasViewHost.Children.Add(photoCropper);
        }

        private async void BtnNavBack_Clicked(object sender, EventArgs e)
        {
            await this.Navigation.PopModalAsync();
        }

        void OnCanvasViewPaintSurface(object sender, SKPaintSurfaceEventArgs args)
        {
            SKImageInfo info = args.Info;
            SKSurface surface = args.Surface;
            SKCanvas canvas = surface.Canvas;

            canvas.Clear();
            // Scales the cropped bitmap into the full canvas rectangle using the Uniform stretch
            // option.
            canvas.DrawBitmap(croppedBitmap, info.Rect, BitmapStretch.Uniform);
        }

        async void btnCancel_Clicked(System.Object sender, System.EventArgs e)
        {
            await this.Navigation.PopModalAsync();
        }

        async void btnDone_Clicked(System.Object sender, System.EventArgs e)
        {
            croppedBitmap = photoCropper.CroppedBitmap;
            using (SKImage image = SKImage.FromBitmap(croppedBitmap))
            {
                // Quality is on a 0–100 scale, so 80 trades some detail for a smaller upload.
                SKData data = image.Encode(SKEncodedImageFormat.Jpeg, 80);
                using (data)
                {
                    // Replaces the shared content, so later readers get the cropped JPEG rather
                    // than the original picture.
                    AppGlobalState.G_UserHeadPicStream = new StreamContent(data.AsStream());
                    // The tick count is both the upload file name (for example "6380….jpg") and
                    // the saved AvatarUrl, which ties the stored file to the user record.
                    string strPicName = DateTime.Now.Ticks.ToString();
                    HttpClient httpClient = new HttpClient();
                    MultipartFormDataContent irFormContent = new MultipartFormDataContent();

                    AppGlobalState.G_UserHeadPicStream.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                    AppGlobalState.G_UserHeadPicStream.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data");
                    AppGlobalState.G_UserHeadPicStream.Headers.ContentDisposition.FileName = strPicName + ".jpg";
                    // 图片上传功能
                    irFormContent.Add(AppGlobalState.G_UserHeadPicStream);
                    string curUserID = Preferences.Get("UserID", "");
                    // With a UserID of "42", the server receives the directory "user/42".
                    StringContent picDirContent = new StringContent("user/" + curUserID);
                    irFormContent.Add(picDirContent, "PicDir");
                    HttpResponseMessage response = await httpClient.PostAsync(App.WebAPIURL + "UploadHeadPic/", irFormContent);
                    // On failure, the method returns before PopModalAsync, so the user stays on
                    // this page.
                    if (!response.IsSuccessStatusCode)
                    {
                        await DisplayAlert("提示", "头像上传失败，请稍后再试", "知道了");
                        return;
                    }

                    string currentUserPhoneNumber = Preferences.Get("LoginUser_PhoneNumber", "");
                    JObject jsonParam = new JObject();
                    jsonParam.Add("PhoneNumber", currentUserPhoneNumber);
                    jsonParam.Add("AvatarUrl", strPicName);
                    // Preferences and the message are updated only when the response's "IsSuccess"
                    // value is true.
                    if ((bool)WebAPI.CallPostWebAPI("SaveUserAvatarUrl", "POST", jsonParam)["IsSuccess"])
                    {
                        Preferences.Set("AvatarUrl", strPicName);
                        MessagingCenter.Send<PhotoCroppingPage>(this, "UserHeadPicChanged");
                    }
                }
            }
            // Runs after a successful upload, whether or not the avatar URL was saved.
            await this.Navigation.PopModalAsync();
        }
    }
}
