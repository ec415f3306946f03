/*
 * Drives a Xamarin.Forms page for entering a new pet's details and posting them to the server's
 * controller.php endpoint. On construction it posts a GetAllInfo request built from decoded app
 * properties, and an OK reply resets the entry fields, shows a default head picture and reveals
 * infoPanel on the UI thread. The save handler checks the fields in a fixed order, posts them with
 * action AddPetInfo, maps marker substrings in the reply to status messages and pops the page on
 * success. Species and gender come from action sheets, and tapping the head picture takes a camera
 * photo that replaces the displayed image. Outcomes are reported by appending text to
 * Tools.FlashStatusContent.NewMsg and stamping MsgRecTime.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Net.Http;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.Internals;

using ImageCircle.Forms.Plugin.Abstractions;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Plugin.Media;
using Plugin.Media.Abstractions;

namespace ObroTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddPet : ContentPage
    {
        public AddPet()
        {
            InitializeComponent();

            // Default head picture path under App.AppPath; the reply handler below creates the
            // file on demand if it is missing.
            string strPetHeadPic = App.AppPath + "/userpics/DogFace.png";

            var content = new MultipartFormDataContent();

            // Each credential is read from Application.Current.Properties, has every '_' replaced
            // by '=' and is passed through Tools.Base64Decode; a missing key makes the indexer
            // throw here, in the constructor, before any request is sent.
            content.Add(new StringContent(Tools.Base64Decode(Xamarin.Forms.Application.Current.Properties["c002cb3f"].ToString().Replace("_","=")), Encoding.UTF8), "account");
            content.Add(new StringContent(Tools.Base64Decode(Xamarin.Forms.Application.Current.Properties["a060d7f1"].ToString().Replace("_","=")), Encoding.UTF8), "password");
            // The action field selects the server operation; the save handler sends the same
            // credential fields with AddPetInfo instead.
            content.Add(new StringContent("GetAllInfo", Encoding.UTF8), "action");
            // username carries the same decoded value as account.
            content.Add(new StringContent(Tools.Base64Decode(Xamarin.Forms.Application.Current.Properties["c002cb3f"].ToString().Replace("_","=")), Encoding.UTF8), "username");
            content.Add(new StringContent(Tools.Base64Decode(Xamarin.Forms.Application.Current.Properties["c60d3a1c"].ToString().Replace("_","=")), Encoding.UTF8), "current_petid");

            // The post is not awaited, so the constructor returns at once and the continuation
            // runs later, off the UI thread, when the request completes or faults.
            _ = App.Http_Client.PostAsync(App.APP_API_SERVER + "/php/controller.php", content).ContinueWith(
            (postTask) =>
            {
                try
                {
                    // Reading postTask.Result rethrows a failed or cancelled post as an
                    // AggregateException, which lands in the catch below.
                    if (postTask.Result.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        string datastr = postTask.Result.Content.ReadAsStringAsync().Result;
                        // A body that is not JSON, or one without a userdata field, throws and is
                        // reported by the catch below rather than updating the page.
                        JObject data = JObject.Parse(datastr);
                        string userdatastr = data["userdata"].ToString();

                        // Control changes have to run on the main thread, so they are marshalled
                        // there from the thread-pool continuation.
                        Device.BeginInvokeOnMainThread( () =>
                        {
                            entPetName.Text = "";
                            lblSpecies.Text = "";
                            entYearsOld.Text = "";
                            lblGender.Text = "";
                            entHeight.Text = "";
                            entWeight.Text = "";
                            // When the default picture file is missing it is first written from
                            // App.PetDefaultHead_png, so in both branches Source points at an
                            // existing file.
                            if (File.Exists(strPetHeadPic))
                            {
                                PetHeadPic.Source = strPetHeadPic;
                            }
                            else
                            {
                                System.IO.File.WriteAllBytes(strPetHeadPic, App.PetDefaultHead_png);
                                PetHeadPic.Source = strPetHeadPic;
                            }

                            // The panel is made visible only after an OK reply; non-OK or failed
                            // requests leave its visibility unchanged.
                            infoPanel.IsVisible = true;

                        });
                    }
                    else
                    {
                        // Messages are appended to NewMsg rather than replacing it, so repeated
                        // failures accumulate in one string.
                        Tools.FlashStatusContent.NewMsg = Tools.FlashStatusContent.NewMsg + "查询宠物信息响应失败，网站暂时无效，请稍后重试";
                        Tools.FlashStatusContent.MsgRecTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        return;
                    }
                }
                catch (Exception eeeee)
                {
                    // 网络异常或应答缺少字段时，同样提示失败
                    Tools.FlashStatusContent.NewMsg = Tools.FlashStatusContent.NewMsg + "连接出错" + eeeee.ToString();
                    Tools.FlashStatusContent.MsgRecTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                }
            });
        }

        /// <summary>
        /// Both the toolbar item and the back button just pop this page off the navigation stack.
        /// </summary>
        private async void ToolbarItem_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopAsync();
        }

        private async void BtnNavBack_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopAsync();
        }

        /// <summary>
        /// Validates the form, posts it as URL-encoded fields and turns the server's reply into a
        /// status message.
        /// </summary>
        async private void btnSavePetInfo_Clicked(object sender, EventArgs e)
        {

            string petnamestr = entPetName.Text;
            string petspeciesstr = lblSpecies.Text;
            string yearsoldstr = entYearsOld.Text;
            string genderstr = lblGender.Text;
            string heightstr = entHeight.Text;
            string weightstr = entWeight.Text;
            string labelstr = entLabels.Text;

            // Fields are checked in a fixed order (name, species, gender, age, height, weight,
            // labels), and only the first empty one is reported before returning. For example, a
            // filled name with no species appends only the species prompt, even if gender is also
            // empty. All seven must be non-empty before anything is sent.
            if (String.IsNullOrEmpty(petnamestr))
            {
                Tools.FlashStatusContent.NewMsg = Tools.FlashStatusContent.NewMsg + "填入名字，你没有名字吗";
                Tools.FlashStatusContent.MsgRecTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                return;
            }

            if (String.IsNullOrEmpty(petspeciesstr))
            {
                Tools.FlashStatusContent.NewMsg = Tools.FlashStatusContent.NewMsg + "选择品种，你属于什么种族";
                Tools.FlashStatusContent.MsgRecTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                return;
            }

            if (String.IsNullOrEmpty(genderstr))
            {
                Tools.FlashStatusContent.NewMsg = Tools.FlashStatusContent.NewMsg + "选择性别";
                Tools.FlashStatusContent.MsgRecTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                return;
            }

            if (String.IsNullOrEmpty(yearsoldstr))
            {
                Tools.FlashStatusContent.NewMsg = Tools.FlashStatusContent.NewMsg + "填入年龄，你多大了";
                Tools.FlashStatusContent.MsgRecTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                return;
            }
            
            if (String.IsNullOrEmpty(heightstr))
            {
                Tools.FlashStatusContent.NewMsg = Tools.FlashStatusContent.NewMsg + "填入肩高，没有也没关系";
                Tools.FlashStatusContent.MsgRecTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                return;
            }
            
            if (String.IsNullOrEmpty(weightstr))
            {
                Tools.FlashStatusContent.NewMsg = Tools.FlashStatusContent.NewMsg + "填入体重，没有也没关系";
                Tools.FlashStatusContent.MsgRecTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                return;
            }
            
            if (String.IsNullOrEmpty(labelstr))
            {
                Tools.FlashStatusContent.NewMsg = Tools.FlashStatusContent.NewMsg + "填入简介，没有也没关系";
                Tools.FlashStatusContent.MsgRecTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                return;
            }

            // The form repeats the constructor's credential fields, adds the seven pet fields and
            // uses action AddPetInfo.
            Dictionary<string, string> AddPetInfoValues = new Dictionary<string, string>
                    {
                        { "account", Tools.Base64Decode(Xamarin.Forms.Application.Current.Properties["c002cb3f"].ToString().Replace("_","=")) },
                        { "password", Tools.Base64Decode(Xamarin.Forms.Application.Current.Properties["a060d7f1"].ToString().Replace("_","="))  },
                        { "action", "AddPetInfo"},
                        { "username", Tools.Base64Decode(Xamarin.Forms.Application.Current.Properties["c002cb3f"].ToString().Replace("_","=")) },                        
                        { "current_petid", Tools.Base64Decode(Xamarin.Forms.Application.Current.Properties["c60d3a1c"].ToString().Replace("_","=")) },                        
                        { "petname", petnamestr  },
                        { "petspecies", petspeciesstr },
                        { "gender", genderstr },
                        { "years_old", yearsoldstr },
                        { "height", heightstr },
                        { "weight", weightstr },
                        { "labels", labelstr },
                    };

            FormUrlEncodedContent AddPetInfoContent = new FormUrlEncodedContent(AddPetInfoValues);

            try
            {
                // Any HTTP status is accepted here; only the body text is inspected.
                HttpResponseMessage AddPetInfoResponse = await App.Http_Client.PostAsync(App.APP_API_SERVER + "/php/controller.php", AddPetInfoContent);
                string AddPetInforesponseString = await AddPetInfoResponse.Content.ReadAsStringAsync();

                // An empty body is reported as a network connection error.
                if (String.IsNullOrEmpty(AddPetInforesponseString))
                {
                    Tools.FlashStatusContent.NewMsg = Tools.FlashStatusContent.NewMsg + "网络连接错误";
                    Tools.FlashStatusContent.MsgRecTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                }
                else
                {
                    // The reply is matched by substring against the error markers in this order,
                    // and the first marker found decides the message. A body containing none of
                    // them and no petaddsuccessfully leaves the page open and adds no message.
                    if (AddPetInforesponseString.Contains("petnamerr"))
                    {
                        Tools.FlashStatusContent.NewMsg = Tools.FlashStatusContent.NewMsg + "名字非法";
                        Tools.FlashStatusContent.MsgRecTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                        return;

                    }
                    else if (AddPetInforesponseString.Contains("targetspeciesrr"))
                    {
                        Tools.FlashStatusContent.NewMsg = Tools.FlashStatusContent.NewMsg + "品种类型错误";
                        Tools.FlashStatusContent.MsgRecTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                        return;

                    }
                    else if (AddPetInforesponseString.Contains("genderrr"))
                    {
                        Tools.FlashStatusContent.NewMsg = Tools.FlashStatusContent.NewMsg + "性别错误";
                        Tools.FlashStatusContent.MsgRecTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        return;

                    }
                    else if (AddPetInforesponseString.Contains("yearsrr"))
                    {
                        Tools.FlashStatusContent.NewMsg = Tools.FlashStatusContent.NewMsg + "年龄换算出错";
                        Tools.FlashStatusContent.MsgRecTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        return;
                    }
                                        else if (AddPetInforesponseString.Contains("heightrr"))
                    {
                        Tools.FlashStatusContent.NewMsg = Tools.FlashStatusContent.NewMsg + "肩高错误";
                        Tools.FlashStatusContent.MsgRecTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        return;
                    }
                                        else if (AddPetInforesponseString.Contains("weightrr"))
                    {
                        Tools.FlashStatusContent.NewMsg = Tools.FlashStatusContent.NewMsg + "体重错误";
                        Tools.FlashStatusContent.MsgRecTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        return;
                    }
                                        else if (AddPetInforesponseString.Contains("labelsrr"))
                    {
                        Tools.FlashStatusContent.NewMsg = Tools.FlashStatusContent.NewMsg + "简介错误";
                        Tools.FlashStatusContent.MsgRecTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        return;
                    }
                                        else if (AddPetInforesponseString.Contains("petaddsuccessfully"))
                    {
                        Tools.FlashStatusContent.NewMsg = Tools.FlashStatusContent.NewMsg + "添加宠物成功";
                        Tools.FlashStatusContent.MsgRecTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                        // Only this success path closes the page, 500 ms after the success message
                        // is posted.
                        await Task.Delay(500);

                        await Navigation.PopAsync();

                    }

                }                

            }
            catch (Exception eeeee)
            {

                // Network failures, timeouts and errors while reading the body land here, and the
                // full exception text is appended after the error prefix.
                string strErrorMessage = eeeee.ToString();

                Tools.FlashStatusContent.NewMsg = Tools.FlashStatusContent.NewMsg + "连接出错" + strErrorMessage;
                Tools.FlashStatusContent.MsgRecTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                return;

            }

        }

        async private void popupSpecies_Clicked(object sender, EventArgs e)
        {
            // Cancel is labelled 取消 and there is no destructive button; the chosen option's text
            // is stored as-is in lblSpecies and later sent as petspecies.
            string action = await DisplayActionSheet("选择品种", "取消", null, "Dog", "Cat", "Birds", "Rodent", "Rabbit", "Reptile", "DogCat", "Other", "Farm", "Race", "Dogp", "Catp", "Zoo", "None");

            // A dismissed or cancelled sheet is ignored, so the previously chosen species stays.
            if (action != null && action != "取消")
            {
                lblSpecies.Text = action;
            }
        }

        async private void popupGender_Clicked(object sender, EventArgs e)
        {
            // The chosen label (公, 母 or 未知) becomes genderstr in the save handler and is sent
            // unchanged as the gender field.
            string action = await DisplayActionSheet("宠物的性别", "取消", null, "公", "母", "未知");

            if (action != null && action != "取消")
            {
                lblGender.Text = action;
            }
        }

        async private void PetHeadPic_Clicked(object sender, EventArgs e)
        {

            // Photos always go to this fixed temp path, so each new shot replaces the previous
            // one.
            string strTargetUpload = App.AppPath + "/userpics/TMP_UPLOADPET_PHOTO.png";

            // The returned dictionary holds only the target path, under path_local.
            Dictionary<string, string> stockImageC = await BrowseCamera(strTargetUpload);
            
        }

                    /// <summary>
                    /// Requests camera permission, takes a photo, moves it to target_file_local and
                    /// shows it in PetHeadPic. The same single-entry dictionary is returned whether
                    /// or not a photo was taken, so its contents do not show that the file exists.
                    /// </summary>
                    public async Task<Dictionary<string, string>> BrowseCamera(string target_file_local)
        {

            bool result = true;
            try
            {
                // Permission counts as granted only when the Camera entry of the returned map
                // equals Granted; any other status gives false.
                result = await Plugin.Permissions.CrossPermissions.Current.RequestPermissionsAsync(new[] { Plugin.Permissions.Abstractions.Permission.Camera }).ContinueWith(t => t.Result[Plugin.Permissions.Abstractions.Permission.Camera].Equals(Plugin.Permissions.Abstractions.PermissionStatus.Granted));
            }
            catch (Exception standOutputException)
            {
                Console.WriteLine(standOutputException.ToString());
                // Any exception from the permission request is treated as a refusal, so no photo
                // is attempted.
                result = false;
            }

            if (result)
            {
                // When the stored property keyed "80" is the string "1", CustomPhotoSize is 100
                // and CompressionQuality 50; any other value gives 80 and 30. The property has to
                // be present in Application.Current.Properties for these reads.
                MediaFile file = await CrossMedia.Current.TakePhotoAsync(new Plugin.Media.Abstractions.StoreCameraMediaOptions
                {
                    PhotoSize = Plugin.Media.Abstractions.PhotoSize.Medium,
                    CustomPhotoSize = Xamarin.Forms.Application.Current.Properties["80"].ToString().Equals("1") ? 100 : 80,
                    SaveToAlbum = true,
                    Name = "1.jpg",
                    CompressionQuality = Xamarin.Forms.Application.Current.Properties["80"].ToString().Equals("1") ? 50 : 30,
                    RotateImage = true
                });

                // file is null when the user backs out of the camera, and then the shown picture
                // stays as it was.
                if (file != null)
                {
                    // File.Move throws when the destination already exists, so an earlier temp
                    // photo is deleted first.
                    if (System.IO.File.Exists(target_file_local))
                    {
                        System.IO.File.Delete(target_file_local);
                    }
                    System.IO.File.Move(file.Path, target_file_local);
                    PetHeadPic.Source = target_file_local;
                }
            }
            

            // path_local is the target path even when no photo was moved there.
            Dictionary<string, string> stockImageC = new Dictionary<string, string>{
                        { "path_local", target_file_local },
                    };

            return stockImageC;

        }
    }
}
