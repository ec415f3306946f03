/*
 * Shows the logged-in user's moments by fetching a JSON array through WebAPI for the login name
 * stored in Preferences, and turning each item into a MomentsModel bound to lvPetList. The list
 * loads once from the constructor and again after every delete, each time rebuilding the whole
 * collection. Tapping a row, or choosing the view option in the action sheet, stores the moment's
 * MomentsID in AppGlobalState before pushing RemarkList. Deleting from a menu item, a button or
 * the action sheet sends the row's ID to DeleteMoment and then reloads.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ImageCircle.Forms.Plugin.Abstractions;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using ObroTia.Utils;
using System.Collections.ObjectModel;
using ObroTia.Models;
using ObroTia.Global;

namespace ObroTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MomentsList : ContentPage
    {
        /// <summary>
        /// A new instance is created on each non-empty load; an empty result leaves the previous
        /// instance as it was and only hides the list.
        /// </summary>
        public ObservableCollection<MomentsModel> MomentsModelList { get; set; }

        public MomentsList()
        {
            InitializeComponent();

            btnNavBack.Source = ImageSource.FromResource("ObroTia.Images.circleleft.png");
            // The load happens here and not in OnAppearing, so coming back from a pushed modal
            // page does not refresh the list.
            LoadMomentsList();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
           
        }

        public void LoadMomentsList()
        {
            // With no stored login name, an empty value is passed as-is in the query string.
            string strLoginName = Xamarin.Essentials.Preferences.Get("LoginName", "");
            string strMomentsList = WebAPI.CallGetWebAPI_String("GetMomentsListByLoginName", "?LoginName=" + strLoginName, "GET");
            // Only the exact text "[]" counts as empty; that path returns before MomentsModelList
            // or ItemsSource is touched.
            if (strMomentsList == "[]") 
            {
                NoMoments.IsVisible = true;
                lvPetList.IsVisible = false;            
                return;
            }
            NoMoments.IsVisible = false;
            lvPetList.IsVisible = true;
            JArray arrMomentsList = (JArray)JsonConvert.DeserializeObject(strMomentsList);
            MomentsModelList = new ObservableCollection<MomentsModel>();
            for (int i = 0; i < arrMomentsList.Count; i++)
            {
                string strID = arrMomentsList[i]["ID"].ToString();
                string strMomentsID = arrMomentsList[i]["MomentsID"].ToString();
                string strMomentsText = arrMomentsList[i]["MomentsText"].ToString();
                // Parts are counted after the split, so "p1|p2|" gives three parts and fills
                // MomentsPic1 and MomentsPic2, while "p1" or "p1|" fills only MomentsPic1.
                string[] strMomentsPics = arrMomentsList[i]["MomentsPics"].ToString().Split('|');
                string strAddedTime = DateTime.Parse(arrMomentsList[i]["AddedTime"].ToString()).ToShortDateString();
                // Month and day are unpadded, so an AddedTime on March 5 gives "3月" and "5日".
                string strAddedMonth = DateTime.Parse(arrMomentsList[i]["AddedTime"].ToString()).Month.ToString() + "月";
                string strAddedDay = DateTime.Parse(arrMomentsList[i]["AddedTime"].ToString()).Day.ToString() + "日";
                MomentsModel MomentsModel = null;
                // At most three thumbnails are shown (a moment with more shows its first three, one
                // with none gets the one-picture row); MomentsPics always holds only the first
                // picture's URL.
                if (strMomentsPics.Length <= 2) {
                    MomentsModel = new MomentsModel { ID = strID, MomentsID = strMomentsID, MomentsText = strMomentsText, MomentsPics = "http://pet.example/upload/moments/" + strMomentsPics[0] + ".jpg", MomentsPic1 = "http://pet.example/upload/moments/" + strMomentsPics[0] + ".jpg", MomentsPic2 = "", MomentsPic3 = "", AddedMonth = strAddedMonth, AddedDay = strAddedDay, AddedTime = strAddedTime };
                }
                if (strMomentsPics.Length == 3)
                {
                    MomentsModel = new MomentsModel { ID = strID, MomentsID = strMomentsID, MomentsText = strMomentsText, MomentsPics = "http://pet.example/upload/moments/" + strMomentsPics[0] + ".jpg", MomentsPic1 = "http://pet.example/upload/moments/" + strMomentsPics[0] + ".jpg", MomentsPic2 = "http://pet.example/upload/moments/" + strMomentsPics[1] + ".jpg", MomentsPic3 = "", AddedMonth = strAddedMonth, AddedDay = strAddedDay, AddedTime = strAddedTime };
                }
                if (strMomentsPics.Length >= 4)
                {
                    MomentsModel = new MomentsModel { ID = strID, MomentsID = strMomentsID, MomentsText = strMomentsText, MomentsPics = "http://pet.example/upload/moments/" + strMomentsPics[0] + ".jpg", MomentsPic1 = "http://pet.example/upload/moments/" + strMomentsPics[0] + ".jpg", MomentsPic2 = "http://pet.example/upload/moments/" + strMomentsPics[1] + ".jpg", MomentsPic3 = "http://pet.example/upload/moments/" + strMomentsPics[2] + ".jpg", AddedMonth = strAddedMonth, AddedDay = strAddedDay, AddedTime = strAddedTime };
                }
                // The three length checks cover every possible length, so exactly one of them sets
                // the model.
                this.MomentsModelList.Add(MomentsModel);
            }
            lvPetList.ItemsSource = this.MomentsModelList;
        }

        
        async void BtnNavBack_Clicked(object sender, System.EventArgs e)
        {
            // Closes this page, which is expected to have been pushed modally.
            await Navigation.PopModalAsync();         
        }

        private void LvPetList_ItemAppearing(object sender, ItemVisibilityEventArgs e)
        {

        }

        async void MiDel_Clicked(object sender, System.EventArgs e)
        {
            // The row's ID is read from the menu item's CommandParameter as a string.
            var param = (sender as MenuItem).CommandParameter as string;
            //delete moment
            string strAPIUrlParam = "?ID=" + param;
            // The return value is not checked; the list is fetched again afterwards so the deleted
            // row disappears.
            WebAPI.CallDeleteWebAPI("DeleteMoment", strAPIUrlParam, "Delete");
            LoadMomentsList();
        }
        async void BtnDel_Clicked(object sender, System.EventArgs e)
        {
            var param = (sender as Button).CommandParameter as string;
            //delete moment
            string strAPIUrlParam = "?ID=" + param;
            WebAPI.CallDeleteWebAPI("DeleteMoment", strAPIUrlParam, "Delete");
            LoadMomentsList();
        }
        async void lvPetList_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            // MomentsID, not the row ID, is stored, and it is set before the push so it is in
            // place when RemarkList is built.
            AppGlobalState.CurrMomentsID = (e.Item as MomentsModel).MomentsID;
            await Navigation.PushModalAsync(new RemarkList());
        }

        async void btnMenu_Clicked(object sender, System.EventArgs e)
        {
            Button btn = (Button)sender;         
            // The same row ID serves both the lookup and the delete below.
            string strID = btn.CommandParameter.ToString();
            // The result is compared with the option labels, so the strings here and in the checks
            // below must match; cancelling or dismissing matches neither, and nothing happens.
            string strOp = await DisplayActionSheet("你可以", "取消", null, "查看评论", "删除该动态");
            if (strOp == "查看评论")
            {
          
                // The row ID is turned into its MomentsID with an extra fetch, whereas the tap
                // handler reads it from the bound item.
                JObject objMoment = WebAPI.CallGetWebAPI("GetMomentByID", "?ID=" + strID, "GET");                
                AppGlobalState.CurrMomentsID = objMoment["MomentsID"].ToString();
                await Navigation.PushModalAsync(new RemarkList());
            }
            if (strOp == "删除该动态")
            {
                string strAPIUrlParam = "?ID=" + strID;
                WebAPI.CallDeleteWebAPI("DeleteMoment", strAPIUrlParam, "Delete");
                LoadMomentsList();
            }           
        }
    }
}
