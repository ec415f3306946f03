/*
 * Shows a popup list of fixed species names and hands the chosen one back through shared state
 * rather than a return value. The constructor wraps each name in a SpeciesModel and binds the
 * collection to lvSpeciesList. Tapping a row writes the name into
 * AppGlobalState.NewPetInfo.Species, sends "PetSpeciesChanged" through MessagingCenter, then
 * closes every open popup. The other tap handler closes the popups without touching the stored
 * species. The lifecycle and animation overrides only forward to the base page.
 */
using Rg.Plugins.Popup.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using ObroTia.Global;
using ObroTia.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObroTia.Popup
{
    /// <summary>
    /// 编辑或新增狗狗时，选择狗狗品种时调用。
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PopupPickerSpecies : Rg.Plugins.Popup.Pages.PopupPage
    {
        /// <summary>
        /// InitializeComponent must run first, because it creates lvSpeciesList, which the
        /// constructor's last step assigns to.
        /// </summary>
        public PopupPickerSpecies()
        {
            InitializeComponent();

            // 常用犬
            var SpeciesList = new List<string>();
            // The order of these Add calls is the order rows appear in the list, since nothing
            // sorts them later.
            SpeciesList.Add("阿拉斯加雪橇犬");
            SpeciesList.Add("哈士奇");
            SpeciesList.Add("金毛犬");
            SpeciesList.Add("德国牧羊犬");
            SpeciesList.Add("苏格兰牧羊犬");
            SpeciesList.Add("拉布拉多犬");
            SpeciesList.Add("秋田犬");
            SpeciesList.Add("柴犬");
            SpeciesList.Add("萨摩耶犬");
            SpeciesList.Add("柯基");
            SpeciesList.Add("松狮");
            SpeciesList.Add("贵宾犬");
            SpeciesList.Add("喜乐蒂牧羊犬");
            SpeciesList.Add("吉娃娃");
            SpeciesList.Add("京巴狗");
            SpeciesList.Add("博美犬");
            SpeciesList.Add("中华田园犬");
            SpeciesList.Add("罗威纳犬");
            SpeciesList.Add("爱尔兰梗");
            SpeciesList.Add("澳大利亚牧羊犬");
            SpeciesList.Add("比格猎犬");
            SpeciesList.Add("不列塔尼猎犬");
            SpeciesList.Add("比熊犬");
            SpeciesList.Add("边境牧羊犬");
            SpeciesList.Add("波士顿梗");
            SpeciesList.Add("法国斗牛犬");
            SpeciesList.Add("英国斗牛犬");
            SpeciesList.Add("斗牛马士提夫犬");
            SpeciesList.Add("杜宾犬");
            SpeciesList.Add("古代英国牧羊犬");
            SpeciesList.Add("古代长须牧羊犬");
            SpeciesList.Add("哈利犬");
            SpeciesList.Add("哈威那");
            SpeciesList.Add("英国可卡犬");
            SpeciesList.Add("史宾格");
            SpeciesList.Add("腊肠犬");
            SpeciesList.Add("斗牛梗");
            SpeciesList.Add("猎兔犬");
            SpeciesList.Add("惠比特犬");
            SpeciesList.Add("荷兰毛狮犬");
            SpeciesList.Add("其他");

            // Each name becomes its own SpeciesModel, so the tap handler gets a model object back
            // and reads its Species property.
            SpeciesModelList = new ObservableCollection<SpeciesModel>();

            foreach (var species in SpeciesList)
            {
                var model = new SpeciesModel() { Species = species };
                SpeciesModelList.Add(model);
            }

            // The list is built once here, so opening the popup again through a new instance
            // rebuilds the same rows.
            this.lvSpeciesList.ItemsSource = SpeciesModelList;
        }

        /// <summary>
        /// The setter is public, but replacing the collection after construction does not change
        /// the list, because ItemsSource keeps the original instance.
        /// </summary>
        public ObservableCollection<SpeciesModel> SpeciesModelList { get; set; }
        /// <summary>
        /// These overrides add no behaviour, so each Rg.Plugins.Popup lifecycle, animation,
        /// back-button and background-tap hook keeps its library default.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
        }
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }
        protected override void OnAppearingAnimationBegin()
        {
            base.OnAppearingAnimationBegin();
        }
        protected override void OnAppearingAnimationEnd()
        {
            base.OnAppearingAnimationEnd();
        }
        protected override void OnDisappearingAnimationBegin()
        {
            base.OnDisappearingAnimationBegin();
        }
        protected override void OnDisappearingAnimationEnd()
        {
            base.OnDisappearingAnimationEnd();
        }
        protected override Task OnAppearingAnimationBeginAsync()
        {
            return base.OnAppearingAnimationBeginAsync();
        }
        protected override Task OnAppearingAnimationEndAsync()
        {
            return base.OnAppearingAnimationEndAsync();
        }
        protected override Task OnDisappearingAnimationBeginAsync()
        {
            return base.OnDisappearingAnimationBeginAsync();
        }
        protected override Task OnDisappearingAnimationEndAsync()
        {
            return base.OnDisappearingAnimationEndAsync();
        }
        protected override bool OnBackButtonPressed()
        {
            return base.OnBackButtonPressed();
        }
        protected override bool OnBackgroundClicked()
        {
            return base.OnBackgroundClicked();
        }
        private async void lvSpeciesList_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            // The cast relies on every row being a SpeciesModel, which holds because ItemsSource
            // is SpeciesModelList.
            var SpeciesModel = e.Item as SpeciesModel;
            // The species is stored before the message is sent, so any subscriber reading
            // NewPetInfo in its handler sees the new value.
            AppGlobalState.NewPetInfo.Species = SpeciesModel.Species;
            //发送选中品种的消息
            MessagingCenter.Send(this, "PetSpeciesChanged");
            //如果要关闭只能使用Pop和PopAll方法
            await PopupNavigation.Instance.PopAllAsync(true);
        }
        /// <summary>
        /// Closes the popups without changing NewPetInfo or sending the message, so the previous
        /// species stays as it was.
        /// </summary>
        private async void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            //如果要关闭只能使用Pop和PopAll方法
            await PopupNavigation.Instance.PopAllAsync(true);
        }
    }
}
