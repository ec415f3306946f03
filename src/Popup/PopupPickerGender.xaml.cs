/*
 * Lists two pet genders in a popup. Tapping one stores it in AppGlobalState.NewPetInfo.Gender,
 * broadcasts "PetGenderChanged" and closes every open popup. Tapping the gesture area only closes
 * the popups and changes nothing.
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
    /// 新增狗狗时，选择狗狗性别时调用。
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PopupPickerGender : Rg.Plugins.Popup.Pages.PopupPage
    {
        public PopupPickerGender()
        {
            InitializeComponent();

            // The list is filled here, so its order is also the order shown.
            GenderModelList = new ObservableCollection<GenderModel>();
            GenderModelList.Add(new GenderModel() { Gender = "公" });
            GenderModelList.Add(new GenderModel() { Gender = "母" });

            this.lvGenderList.ItemsSource = GenderModelList;
        }

        public ObservableCollection<GenderModel> GenderModelList { get; set; }

        /// <summary>
        /// The value is stored before the message is sent, so any subscriber that reacts to the
        /// message already finds the new gender.
        /// </summary>
        private async void lvGenderList_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            var GenderModel = e.Item as GenderModel;
            // AddPet reads the gender from NewPetInfo when the message arrives.
            AppGlobalState.NewPetInfo.Gender = GenderModel.Gender;
            //发送选中性别的消息
            MessagingCenter.Send(this, "PetGenderChanged");
            //如果要关闭只能使用Pop和PopAll方法
            await PopupNavigation.Instance.PopAllAsync(true);
        }

        /// <summary>
        /// Dismisses the popup without storing a gender or sending a message.
        /// </summary>
        private async void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            //如果要关闭只能使用Pop和PopAll方法
            await PopupNavigation.Instance.PopAllAsync(true);
        }
    }
}
