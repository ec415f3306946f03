/*
 * A modal page that lets the signed-in user pick one of their pets and a date, then posts a walk
 * record to the web API. LoadPetList fetches the user's pets by the stored UserID and fills
 * PetModelList and the picker in the same order, so a picker index maps directly to a list entry.
 * The save handler uses that index to find the PetID, posts it with the stored phone number and
 * login name, and closes the page when the server reports success. The list is loaded in the
 * constructor and again each time the page appears.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using ObroTia.Utils;
using ObroTia.Models;
using Newtonsoft.Json;
using ObroTia.Global;

namespace ObroTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddWalkPet : ContentPage
    {
        /// <summary>
        /// Kept in the same order as pkPetName.Items; BtnSaveInfo_Clicked relies on this to turn
        /// the selected picker index into a PetID.
        /// </summary>
        public ObservableCollection<PetModel> PetModelList { get; set; }

        public AddWalkPet()
        {
            InitializeComponent();

            btnNavBack.Source = ImageSource.FromResource("ObroTia.Images.circleleft.png");

            LoadPetList();
        }

        protected   override void OnAppearing()
        {
            base.OnAppearing();
            // Runs on every appearance, in addition to the constructor call, so the picker is
            // refilled from the server each time the page is shown.
            LoadPetList();
         }
        public void LoadPetList()
        {
            string userid = Preferences.Get("UserID", "");
            string pets = WebAPI.CallGetWebAPI_String("GetPetListByUserID", "?UserID=" + userid, "GET");

            // An empty JSON array returns before anything is cleared, so the picker and
            // PetModelList keep whatever they already held.
            if (pets == "[]")
            {
                return;
            }

            JArray objArr = (JArray)JsonConvert.DeserializeObject(pets);
            PetModelList = new ObservableCollection<PetModel>();
            // Clearing the picker before the loop keeps its indexes aligned with the freshly built
            // list.
            pkPetName.Items.Clear();

            for (int i = 0; i < objArr.Count; i++)
            {
                // Active and NotActive are always opposites, both set by comparing this PetID with
                // the stored CurrPetID preference.
                PetModel md = new PetModel
                {
                    ID = objArr[i]["ID"].ToString(),
                    PetID = objArr[i]["PetID"].ToString(),
                    PetName = objArr[i]["PetName"].ToString(),
                    AvatarUrl = "http://pet.example/upload/pet/" + objArr[i]["PetID"].ToString() + "/" + objArr[i]["AvatarUrl"].ToString() + ".jpg",
                    Active = objArr[i]["PetID"].ToString() == Preferences.Get("CurrPetID", ""),
                    NotActive = objArr[i]["PetID"].ToString() != Preferences.Get("CurrPetID", "") 

                };
                PetModelList.Add(md);

                pkPetName.Items.Add(md.PetName);
            }
         }
        async void ToolbarItem_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }
        async void BtnNavBack_Clicked(object sender, EventArgs e)
        {
           await Navigation.PopModalAsync();
        }

        async void BtnSaveInfo_Clicked(object sender, EventArgs e)
        {
            // An index of -1 means nothing is chosen; returning here avoids indexing PetModelList
            // with it.
            if (pkPetName.SelectedIndex == -1)
            {
                await DisplayAlert("提示", " 还没选择宠物", "知道了");
                return;
            }

            string userid = Preferences.Get("UserID", "");
            string phone = Preferences.Get("LoginUser_PhoneNumber", "");
            string user = Preferences.Get("LoginName", "");

            JObject newWalkPet = new JObject
                {
                    { "PetID", PetModelList[pkPetName.SelectedIndex].PetID },
                    { "PhoneNumber", phone },
                    { "LoginName", user },
                    { "WalkPetTime", dpWalkPetTime.Date }
                };

            JObject ret;
            try
            {
                // Any exception from the call shows a failure alert and leaves the page open.
                ret = WebAPI.CallPostWebAPI("AddWalkPet", "POST", newWalkPet);
            }
            catch
            {
                await DisplayAlert("提示", "保存失败！", "知道了");
                return;
            }
            // A null response or an absent IsSuccess field gives null, which does not equal true,
            // so it counts as failure.
            bool isSuccess = (bool?)ret?["IsSuccess"] == true;

            // When the server answers no, the page stays open and shows no message.
            if (isSuccess)
            {
                AppGlobalState.NewVaccinumLoaded = false;
                await Navigation.PopModalAsync();
            }
        }

        private void LvPetList_ItemTapped(object sender, ItemTappedEventArgs e)
        {

        }

        private void BtnSelectPet_Clicked(object sender, EventArgs e)
        {

        }
    }
}
