/*
 * Lists two user genders in a popup. Tapping one stores it in AppGlobalState.CurrUserGender,
 * broadcasts "UserGenderChanged" and closes every open popup. Tapping the gesture area only closes
 * the popups and leaves CurrUserGender unchanged.
 */
using Rg.Plugins.Popup.Services;
using System;
using System.Collections.ObjectModel;
using ObroTia.Global;
using ObroTia.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObroTia.Popup
{
    /// <summary>
    /// 编辑个人资料时，选择用户性别时调用。
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PopupPickerUserGender : Rg.Plugins.Popup.Pages.PopupPage
    {
        public PopupPickerUserGender()
        {
            InitializeComponent();

            // The list is built in the constructor, so its order is also the display order.
            GenderModelList = new ObservableCollection<GenderModel>();
            GenderModelList.Add(new GenderModel() { Gender = "男" });
            GenderModelList.Add(new GenderModel() { Gender = "女" });

            this.lvGenderList.ItemsSource = GenderModelList;
        }

        public ObservableCollection<GenderModel> GenderModelList { get; set; }

        /// <summary>
        /// The gender is stored before the message goes out, so a subscriber reading CurrUserGender
        /// on arrival already sees the tapped value.
        /// </summary>
        private async void lvGenderList_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            var GenderModel = e.Item as GenderModel;
            // SettingPersonalInfoCrop reads the gender from CurrUserGender when the message arrives.
            AppGlobalState.CurrUserGender = GenderModel.Gender;
            //发送选中性别的消息
            MessagingCenter.Send(this, "UserGenderChanged");
            //如果要关闭只能使用Pop和PopAll方法
            await PopupNavigation.Instance.PopAllAsync(true);
        }

        /// <summary>
        /// Closes the popup without storing anything or sending a message.
        /// </summary>
        private async void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            //如果要关闭只能使用Pop和PopAll方法
            await PopupNavigation.Instance.PopAllAsync(true);
        }
    }
}
