/*
 * Collects a new pet's details on a modal page, posts them to the web API and opens the next setup
 * page on success. The constructor clears the entry fields and fills the species picker. Four
 * gender buttons each set the shared G_Gender field and recolour all four buttons, so only the
 * pressed one looks highlighted. The save handler reads the stored UserID, looks up the user's
 * current position, checks each field in order, builds a JSON object and posts it. Only a reply
 * whose IsSuccess is true stores the returned PetID and pushes SettingPetInfo.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Newtonsoft.Json.Linq;
using ObroTia.Utils;


namespace ObroTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddPetInfo : ContentPage
    {
        /// <summary>
        /// Holds the gender text sent with the record. It starts as the same value BtnMale_Clicked
        /// sets, so saving without pressing any gender button sends the male value.
        /// </summary>
        string G_Gender = "公";
        public AddPetInfo()
        {
            InitializeComponent();
            // Each entry starts as an empty string, so the Trim checks in BtnSaveInfo_Clicked run
            // on text rather than null when the user has typed nothing.
            entPetName.Text = string.Empty;
            entLabels.Text = string.Empty;
            entYearsOld.Text = string.Empty;
            entHeight.Text = string.Empty;
            entWeight.Text = string.Empty;

            // Items are added in this order, so SelectedIndex follows it. The save handler sends
            // the chosen item's text, not its index. The last entry is the catch-all choice.
            pickSpecies.Items.Add("哈士奇");//Husky
            pickSpecies.Items.Add("松狮");
            pickSpecies.Items.Add("边境牧羊犬");//Border-Collie
            pickSpecies.Items.Add("柴犬");
            pickSpecies.Items.Add("法国斗牛犬");
            pickSpecies.Items.Add("英国斗牛犬");
            pickSpecies.Items.Add("萨摩耶犬");
            pickSpecies.Items.Add("腊肠犬");
            pickSpecies.Items.Add("斗牛梗");
            pickSpecies.Items.Add("猎兔犬");
            pickSpecies.Items.Add("喜乐蒂牧羊犬");//Shetland sheepdog
            pickSpecies.Items.Add("惠比特犬");//Whippet
            pickSpecies.Items.Add("拉布拉多寻回犬");
            pickSpecies.Items.Add("荷兰毛狮犬");// Bouvier
            pickSpecies.Items.Add("金毛寻回犬");
            pickSpecies.Items.Add("比利时马林诺斯犬");
            pickSpecies.Items.Add("其他");
        }

        #region 导航栏ToolbarItem的事件
        /// <summary>
        /// The toolbar item and the back button both just close this modal page, discarding
        /// everything entered.
        /// </summary>
        private async void ToolbarItem_Clicked(object sender, EventArgs e)
        {
            //返回
            await Navigation.PopModalAsync();
        }
        #endregion

        #region 标题栏 返回按钮
        private async void BtnNavBack_Clicked(object sender, EventArgs e)
        {
            //返回我的设备
            await Navigation.PopModalAsync();
        }
        #endregion

        #region 添加设备
        /// <summary>
        /// Opens AddDevice as another modal on top of this page, which stays beneath it with its
        /// entries kept.
        /// </summary>
        private async void BtnAddDevice_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushModalAsync(new AddDevice());
        }
        #endregion

        #region 点击宠物性别记录数据
        /// <summary>
        /// Each of the four gender handlers writes G_Gender and then colours all four buttons, one
        /// highlighted and three greyed, so the buttons act as a single-choice group. Adding a
        /// fifth option means updating every handler.
        /// </summary>
        private void BtnMale_Clicked(object sender, EventArgs e)
        {
            G_Gender = "公";
            btnMale.BackgroundColor = Xamarin.Essentials.ColorConverters.FromHex("#97c5e3");
            btnMale.TextColor = Xamarin.Essentials.ColorConverters.FromHex("#FFFFFF");
            btnFemale.BackgroundColor = Xamarin.Essentials.ColorConverters.FromHex("#f0eeee");
            btnFemale.TextColor = Xamarin.Essentials.ColorConverters.FromHex("#777876");
            btnMaleCastrate.BackgroundColor = Xamarin.Essentials.ColorConverters.FromHex("#f0eeee");
            btnMaleCastrate.TextColor = Xamarin.Essentials.ColorConverters.FromHex("#777876");
            btnFemaleCastrate.BackgroundColor = Xamarin.Essentials.ColorConverters.FromHex("#f0eeee");
            btnFemaleCastrate.TextColor = Xamarin.Essentials.ColorConverters.FromHex("#777876");
        }
        private void BtnFemale_Clicked(object sender, EventArgs e)
        {
            G_Gender = "母";
            btnMale.BackgroundColor = Xamarin.Essentials.ColorConverters.FromHex("#f0eeee");
            btnMale.TextColor = Xamarin.Essentials.ColorConverters.FromHex("#777876");
            btnFemale.BackgroundColor = Xamarin.Essentials.ColorConverters.FromHex("#97c5e3");
            btnFemale.TextColor = Xamarin.Essentials.ColorConverters.FromHex("#FFFFFF");
            btnMaleCastrate.BackgroundColor = Xamarin.Essentials.ColorConverters.FromHex("#f0eeee");
            btnMaleCastrate.TextColor = Xamarin.Essentials.ColorConverters.FromHex("#777876");
            btnFemaleCastrate.BackgroundColor = Xamarin.Essentials.ColorConverters.FromHex("#f0eeee");
            btnFemaleCastrate.TextColor = Xamarin.Essentials.ColorConverters.FromHex("#777876");
        }
        private void BtnMaleCastrate_Clicked(object sender, EventArgs e)
        {
            G_Gender = "公（绝育）";
            btnMale.BackgroundColor = Xamarin.Essentials.ColorConverters.FromHex("#f0eeee");
            btnMale.TextColor = Xamarin.Essentials.ColorConverters.FromHex("#777876");
            btnFemale.BackgroundColor = Xamarin.Essentials.ColorConverters.FromHex("#f0eeee");
            btnFemale.TextColor = Xamarin.Essentials.ColorConverters.FromHex("#777876");
            btnMaleCastrate.BackgroundColor = Xamarin.Essentials.ColorConverters.FromHex("#97c5e3");
            btnMaleCastrate.TextColor = Xamarin.Essentials.ColorConverters.FromHex("#FFFFFF");
            btnFemaleCastrate.BackgroundColor = Xamarin.Essentials.ColorConverters.FromHex("#f0eeee");
            btnFemaleCastrate.TextColor = Xamarin.Essentials.ColorConverters.FromHex("#777876");
        }
        private void BtnFemaleCastrate_Clicked(object sender, EventArgs e)
        {
            G_Gender = "母（绝育）";
            btnMale.BackgroundColor = Xamarin.Essentials.ColorConverters.FromHex("#f0eeee");
            btnMale.TextColor = Xamarin.Essentials.ColorConverters.FromHex("#777876");
            btnFemale.BackgroundColor = Xamarin.Essentials.ColorConverters.FromHex("#f0eeee");
            btnFemale.TextColor = Xamarin.Essentials.ColorConverters.FromHex("#777876");
            btnMaleCastrate.BackgroundColor = Xamarin.Essentials.ColorConverters.FromHex("#f0eeee");
            btnMaleCastrate.TextColor = Xamarin.Essentials.ColorConverters.FromHex("#777876");
            btnFemaleCastrate.BackgroundColor = Xamarin.Essentials.ColorConverters.FromHex("#97c5e3");
            btnFemaleCastrate.TextColor = Xamarin.Essentials.ColorConverters.FromHex("#FFFFFF");
        }
        #endregion

        #region 保存数据 
        /// <summary>
        /// Runs the location lookup first, then the field checks from top to bottom, and posts only
        /// when every check passes.
        /// </summary>
        private async void BtnSaveInfo_Clicked(object sender, EventArgs e)
        {
            // This fallback position is sent when the lookup fails. UserID defaults to an empty
            // string when no ID was saved, and the request is still made with it.
            string CurrentGeoPos = "0|0";
            string UserID = Xamarin.Essentials.Preferences.Get("UserID", "");
            try
            {
                // Any failure here is swallowed and leaves "0|0". That covers an error from the
                // call, a missing key, or a value that will not cast to string.
                CurrentGeoPos = (string)(WebAPI.CallGetWebAPI("GetUserInfoDetail", 
                    "?UserID=" + UserID, "GET")["CurrentGeoPos"]);
            }
            catch
            {
                //没找到地址的话就用0|0
            }

            // SelectedIndex is -1 until the user picks a species. The checks run in this order,
            // and the first failure shows its alert and returns, so each tap shows at most one
            // message.
            if (pickSpecies.SelectedIndex == -1)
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
            if (entWeight.Text.Trim() == "")
            {
                await DisplayAlert("提示", " 体重可不能忘!", "知道了");
                return;
            }
            if (entHeight.Text.Trim() == "")
            {
                await DisplayAlert("提示", " 也别忘了肩高!", "知道了");
                return;
            }
            if (entLabels.Text.Trim() == "")
            {
                await DisplayAlert("提示", " 给个标签吧!", "知道了");
                return;
            }

            // Values are trimmed again here so surrounding spaces are not sent. Age, height and
            // weight go as strings with no numeric check.
            string Species = pickSpecies.SelectedItem.ToString();
            string PetName = entPetName.Text.Trim();
            string Gender = G_Gender;
            string YearsOld = entYearsOld.Text.Trim(); 
            string PetHeight = entHeight.Text.Trim();
            string PetWeight = entWeight.Text.Trim();
            string Labels = entLabels.Text.Trim();
            JObject postdata = new JObject();
            postdata.Add("Species", Species); 
            postdata.Add("PetName", PetName);
            postdata.Add("Gender", Gender);
            postdata.Add("YearsOld", YearsOld);
            postdata.Add("PetHeight", PetHeight);
            postdata.Add("PetWeight", PetWeight);
            postdata.Add("Labels", Labels);
            postdata.Add("UserID", UserID);
            postdata.Add("CurrentGeoPos", CurrentGeoPos);
            //PetID获取以后，可以进入个人信息中下一步操作。
            JObject JsonResult;
            try
            {
                // A thrown error shows the failure alert and leaves the page open with its entries
                // intact.
                JsonResult = WebAPI.CallPostWebAPI("AddPetInfo", "POST", postdata);
            }
            catch
            {
                await DisplayAlert("提示", "保存失败！", "知道了");
                return;
            }
            // A reply without IsSuccess counts as false. On false nothing is shown and the page
            // stays open.
            if ((bool?)JsonResult?["IsSuccess"] == true)
            {
                // PetID is written to preferences before SettingPetInfo is pushed, so it is
                // already saved when that page is created.
                Xamarin.Essentials.Preferences.Set("PetID", (string)JsonResult["PetID"]);
                //跳转到设置头像
                await Navigation.PushModalAsync(new SettingPetInfo());
            }
        }
        #endregion
    }
}
