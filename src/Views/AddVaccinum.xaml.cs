/*
 * Modal page that lets the signed-in user record a vaccination for one of their pets. When it is
 * built, and again each time it appears, it fetches the user's pets from the web API by the stored
 * UserID, rebuilds PetModelList and fills the picker with the pet names. Saving checks that a
 * vaccine name and a pet are present, then posts the name, pet name, phone number, login name and
 * date. On success it clears AppGlobalState.NewVaccinumLoaded and closes the page. Both back
 * buttons just pop the modal.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.ObjectModel;
using ObroTia.Global;
using ObroTia.Models;
using ObroTia.Utils;
using Xamarin.Essentials;

namespace ObroTia.Views
{
    [Xamarin.Forms.Xaml.XamlCompilation(Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
    public partial class AddVaccinum : Xamarin.Forms.ContentPage
    {
        /// <summary>
        /// Rebuilt by LoadPetList; its items are in the same order as the picker entries.
        /// </summary>
        public ObservableCollection<PetModel> PetModelList { get; set; }
        public AddVaccinum()
        {
            InitializeComponent();
            btnNavBack.Source = Xamarin.Forms.ImageSource.FromResource("ObroTia.Images.circleleft.png");
            LoadPetList();
            entVaccinumName.Text = string.Empty;
        }

        /// <summary>
        /// 页面出现时执行的动作
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            LoadPetList();
        }

        public void LoadPetList()
        {
            string UserID = Preferences.Get("UserID", "");
            string strJson = WebAPI.CallGetWebAPI_String("GetPetListByUserID", $"?UserID={UserID}", "GET");
            // An empty JSON array returns early, so PetModelList and the picker keep whatever an
            // earlier load left (PetModelList is null on the first load).
            if (strJson == "[]")
            {
                return;
            }
            JArray jsonPets = (JArray)(Newtonsoft.Json.JsonConvert.DeserializeObject(strJson));

            PetModelList = new ObservableCollection<PetModel>();
            // Clearing first stops names from being added a second time when OnAppearing reloads
            // the list.
            pkPetName.Items.Clear();

            for (int i = 0; i < jsonPets.Count; i++)
            {

                PetModel pm = new PetModel
                {
                    ID = jsonPets[i]["ID"].ToString(),
                    PetID = jsonPets[i]["PetID"].ToString(),
                    PetName = jsonPets[i]["PetName"].ToString(),
                    AvatarUrl = "http://media.example/upload/pet/" + jsonPets[i]["PetID"].ToString() + "/" + jsonPets[i]["AvatarUrl"].ToString() + ".jpg",
                    Active = jsonPets[i]["PetID"].ToString() == Preferences.Get("CurrPetID", ""),
                    NotActive = jsonPets[i]["PetID"].ToString() != Preferences.Get("CurrPetID", "")
                };

                PetModelList.Add(pm);
                pkPetName.Items.Add(pm.PetName);
            }
        }

        #region 按钮事件处理区
        /// <summary>
        /// toolbar中向左按钮事件处理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        async void ToolbarItem_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }

        /// <summary>
        /// 返回按钮(类似android 的home键)事件处理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        async void BtnNavBack_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }

        /// <summary>
        /// 保存按钮事件处理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void BtnSaveInfo_Clicked(object sender, EventArgs e)
        {
            #region 逻辑检查区(若不通过，弹出提示框并提前返回)

            // Because of the trim, a name made only of spaces counts as missing.
            if (string.IsNullOrEmpty(entVaccinumName.Text.Trim()))
            {
                await DisplayAlert("提示", " 还没填写疫苗名称", "知道了");
                return;
            }
            // An index of -1 means no pet has been picked yet.
            if (pkPetName.SelectedIndex == -1)
            {
                await DisplayAlert("提示", " 还没选择宠物", "知道了");
                return;
            }
            string UserID = Preferences.Get("UserID", "");
            string PhoneNumber = Preferences.Get("LoginUser_PhoneNumber", "");
            string LoginName = Preferences.Get("LoginName", "");

            #endregion

            JObject newVaccinumObject = new JObject();

            newVaccinumObject.Add("VaccinumName", entVaccinumName.Text.Trim());
            // The pet is sent by its display name, not by its PetID.
            newVaccinumObject.Add("PetName", pkPetName.SelectedItem.ToString());
            newVaccinumObject.Add("PhoneNumber", PhoneNumber);
            newVaccinumObject.Add("LoginName", LoginName);
            newVaccinumObject.Add("VaccinumDate", dpVaccinumDate.Date);

            JObject retObj = WebAPI.CallPostWebAPI("AddVaccinum", "POST", newVaccinumObject);
            bool isSuccess = (Boolean)retObj["IsSuccess"];
            // If the server reports failure, the page stays open and no message is shown.
            if (isSuccess)
            {
                AppGlobalState.NewVaccinumLoaded = false;

                await Navigation.PopModalAsync();
            }
        }

        #endregion

    }
}
