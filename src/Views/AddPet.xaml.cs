/*
 * Runs a modal page that collects a new pet's details, uploads an optional avatar and saves the
 * pet through web API calls. The constructor creates a shared pet record in AppGlobalState with a
 * fresh GUID. It also subscribes to popup messages that copy the chosen gender and species from
 * that record into labels. Saving reads the last known position, checks the entries, asks the
 * server whether the pet ID exists and then calls an update or an add endpoint. On success it
 * records the pet as current, sends "PetAdded" and closes, while cancelling clears the shared
 * record first.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;

using Newtonsoft.Json.Linq;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using Plugin.Media;
using Plugin.Media.Abstractions;

namespace ObroTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddPet : ContentPage
    {
        /// <summary>
        /// Holds the last photo picked for the avatar; it is set only in PetHeadPic_Clicked.
        /// </summary>
        public MediaFile pickFile1;

        public AddPet()
        {
            InitializeComponent();

            // The entries start as empty strings, so the Trim calls in the save handler have a
            // string to work on.
            entPetName.Text = string.Empty;
            entYearsOld.Text = string.Empty;
            entHeight.Text = string.Empty;
            entWeight.Text = string.Empty;
            entLabels.Text = string.Empty;


            // The popups, the avatar upload and the save handler all write into this one record.
            // Its PetID stays fixed for the page's life, so every upload and save from this page
            // targets the same pet.
            ObroTia.Global.AppGlobalState.NewPetInfo = new Models.PetInfoModel();
            ObroTia.Global.AppGlobalState.NewPetInfo.PetID = Guid.NewGuid();
            ObroTia.Global.AppGlobalState.NewPetInfo.AvatarUrl = string.Empty;

            // The popup has already written Gender or Species into NewPetInfo before sending, so
            // the handler only mirrors that value into the label.
            MessagingCenter.Subscribe<Popup.PopupPickerGender>(this, "PetGenderChanged", (sender) => {
                lblGender.Text = ObroTia.Global.AppGlobalState.NewPetInfo.Gender;
            });

            MessagingCenter.Subscribe<Popup.PopupPickerSpecies>(this, "PetSpeciesChanged", (sender) => {
                lblSpecies.Text = ObroTia.Global.AppGlobalState.NewPetInfo.Species;
            });
        }

        async void ToolbarItem_Clicked(object sender, EventArgs e)
        {
            // The shared record is cleared before closing, so code reading NewPetInfo after a
            // cancel sees null; the back button below does the same.
            ObroTia.Global.AppGlobalState.NewPetInfo = null;
            await Navigation.PopModalAsync();
        }

        async void BtnNavBack_Clicked(object sender, EventArgs e)
        {
            ObroTia.Global.AppGlobalState.NewPetInfo = null;
            await Navigation.PopModalAsync();
        }

        async void btnSavePetInfo_Clicked(object sender, EventArgs e)
        {
            // This default is sent when location is unavailable or no last known fix exists.
            string strCurrentGeoPos = "0|0";

            bool IsLocationAvailable = ObroTia.Utils.LocationUtils.IsLocationAvailable();
            if (IsLocationAvailable)
            {
                IGeolocator locator = CrossGeolocator.Current;
                Position NewPetStartPos = null;

                try
                {
                    // Only the cached last position is used, not a fresh fix. Any exception leaves
                    // NewPetStartPos null, so the default is kept.
                    NewPetStartPos = await locator.GetLastKnownLocationAsync();
                }
                catch (Exception exin)
                {

                }

                if (NewPetStartPos != null)
                {
                    // The converted pair is written with element 1 first and element 0 second, so
                    // an array {a, b} becomes "b|a".
                    double[] dNewPetStartPos = ObroTia.Utils.GpsToBaidu.wgs2bd(NewPetStartPos.Latitude, NewPetStartPos.Longitude);
                    string strNewPetStartPosX = dNewPetStartPos[1].ToString();
                    string strNewPetStartPosY = dNewPetStartPos[0].ToString();

                    strCurrentGeoPos = strNewPetStartPosX + "|" + strNewPetStartPosY;
                }
            }

            // Falls back to an empty string if no UserID was ever stored.
            string strUserID = Preferences.Get("UserID", "");

            // The checks run in this order: species, name, age, height, weight. The first failure
            // shows an alert and returns before any server call. Gender is not checked.
            if (lblSpecies.Text == "")
            {
                await DisplayAlert("提示", " 品种！品种！", "知道了");
                return;
            }

            if (entPetName.Text.Trim() == "")
            {
                await DisplayAlert("提示", " 怎么能没有名字呢？", "知道了");
                return;
            }
            if (entYearsOld.Text.Trim() == "")
            {
                await DisplayAlert("提示", " 怎么说也得有年龄呀!", "知道了");
                return;
            }
            if (entHeight.Text.Trim() == "")
            {
                await DisplayAlert("提示", " 别忘了肩高!", "知道了");
                return;
            }
            if (entWeight.Text.Trim() == "")
            {
                await DisplayAlert("提示", " 别忘了体重!", "知道了");
                return;
            }

            // Labels are optional; an empty entry is replaced by a default text, which is then
            // sent.
            if (entLabels.Text.Trim() == "")
            {
                entLabels.Text = "主人什么也没写～";
            }


            string strPetID = ObroTia.Global.AppGlobalState.NewPetInfo.PetID.ToString();
            // This is empty unless an avatar was uploaded, in which case it holds the tick-count
            // file name.
            string strAvatarUrl = ObroTia.Global.AppGlobalState.NewPetInfo.AvatarUrl;
            string strSpecies = ObroTia.Global.AppGlobalState.NewPetInfo.Species;
            string strGender = ObroTia.Global.AppGlobalState.NewPetInfo.Gender;
            string strName = entPetName.Text.Trim();
            string strYearsOld = entYearsOld.Text.Trim();
            string strHeight = entHeight.Text.Trim();
            string strWeight = entWeight.Text.Trim();
            string strLabels = entLabels.Text.Trim();

            JObject newPetArgs = new JObject();
            newPetArgs.Add("PetID", strPetID);
            newPetArgs.Add("Species", strSpecies);
            newPetArgs.Add("PetName", strName);
            newPetArgs.Add("Gender", strGender);
            newPetArgs.Add("AvatarUrl", strAvatarUrl);
            newPetArgs.Add("YearsOld", strYearsOld);
            newPetArgs.Add("PetHeight", strHeight);
            newPetArgs.Add("PetWeight", strWeight);
            newPetArgs.Add("Labels", strLabels);
            newPetArgs.Add("UserID", strUserID);

            newPetArgs.Add("CurrentGeoPos", strCurrentGeoPos);

            
            JObject newPetResult = null;

            JObject PetExistsRequest = new JObject();
            PetExistsRequest.Add("PetID", strPetID);

            // The server's answer picks update or add. A second save from the same page sends the
            // same PetID, so it goes through UpdatePetInfo once the server reports that ID as
            // existing.
            JObject PetExistsResult = ObroTia.Utils.WebAPI.CallPostWebAPI("IsPetExists", "POST", PetExistsRequest);
            if ((bool)PetExistsResult["PetExists"])
            {
                newPetResult = ObroTia.Utils.WebAPI.CallPostWebAPI("UpdatePetInfo", "POST", newPetArgs);
            }
            else
            {
                newPetResult = ObroTia.Utils.WebAPI.CallPostWebAPI("AddPetInfoV2", "POST", newPetArgs);
            }

            // On failure no message is shown and the page stays open.
            if ((bool)newPetResult["IsSuccess"])
            {
                // The ID is kept both in preferences and in global state. The name is copied into
                // NewPetInfo, which, unlike a cancel, is not cleared here.
                Preferences.Set("CurrPetID", strPetID);

                ObroTia.Global.AppGlobalState.CurrPetGUID = Guid.Parse(strPetID);
                ObroTia.Global.AppGlobalState.NewPetInfo.PetName = strName;

                MessagingCenter.Send(this, "PetAdded");
                await Navigation.PopModalAsync();
            }

        }


        async void PetHeadPic_Clicked(object sender, EventArgs e)
        {
            if (!CrossMedia.Current.IsPickPhotoSupported)
            {
                await DisplayAlert("错误提示", "未获得权限读取相册", "确认");
                return;
            }

            // The photo is scaled so its larger side is at most 400 pixels, compressed at quality
            // 80 and rotated by its metadata.
            MediaFile file = await CrossMedia.Current.PickPhotoAsync(
                new PickMediaOptions
                {
                    PhotoSize = PhotoSize.MaxWidthHeight,
                    MaxWidthHeight = 400,
                    CompressionQuality = 80,
                    SaveMetaData = true,
                    RotateImage = true
                });
            if (file == null)
                return;
            else
            {
                pickFile1 = file;

                if (pickFile1 != null)
                {
                    // A local preview is shown first and is replaced by the server address after
                    // the upload.
                    PetHeadPic.Source = file.Path;

                    // The file name comes from the current tick count; ticks 638000000000000000
                    // give the upload name "638000000000000000.jpg". Storing it in AvatarUrl means
                    // a later save sends the same name.
                    ObroTia.Global.AppGlobalState.NewPetInfo.AvatarUrl = DateTime.Now.Ticks.ToString();
                    string strPicName = ObroTia.Global.AppGlobalState.NewPetInfo.AvatarUrl;

                    using HttpClient httpClient = new HttpClient();

                    // Disposing the form disposes its parts, the picture's stream among them.
                    using MultipartFormDataContent form = new MultipartFormDataContent();

                    StreamContent picData = new StreamContent(pickFile1.GetStream());
                    picData.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                    picData.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data");
                    // The content-disposition file name is the name the picture is sent under.
                    picData.Headers.ContentDisposition.FileName = strPicName + ".jpg";
                    form.Add(picData);

                    string strPetID = ObroTia.Global.AppGlobalState.NewPetInfo.PetID.ToString();

                    // The PicDir field "pet/<PetID>" sends the picture's folder for this pet.
                    StringContent picDir = new StringContent("pet/" + strPetID);
                    form.Add(picDir, "PicDir");

                    // The upload is awaited before the preview switches to the server copy built
                    // from the same folder and name.
                    var response = await httpClient.PostAsync(App.WebAPIURL + "UploadHeadPic/", form);

                    PetHeadPic.Source = "http://pet.example/upload/pet/" + strPetID + "/" + strPicName + ".jpg";

                    JObject UpdateRequest = new JObject();
                    UpdateRequest.Add("PetID", strPetID);
                    UpdateRequest.Add("AvatarUrl", strPicName);

                    // This records the avatar name for the pet ID; only on success is
                    // "PetHeadPicChanged" sent.
                    JObject UpdateResult = ObroTia.Utils.WebAPI.CallPostWebAPI("SavePetAvatarUrl", "POST", UpdateRequest);
                    if ((bool)UpdateResult["IsSuccess"])
                    {
                        MessagingCenter.Send(this, "PetHeadPicChanged");
                    }
                }
            }
        }

        async void popupGender_Clicked(object sender, EventArgs e)
        {
            // The gender popup is pushed with animation; it writes into NewPetInfo and sends the
            // message handled in the constructor.
            await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync(new Popup.PopupPickerGender(), true);
        }

        async void popupSpecies_Clicked(object sender, EventArgs e)
        {
            // The species popup works the same way, ending in "PetSpeciesChanged".
            await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync(new Popup.PopupPickerSpecies(), true);
        }
    }
}
