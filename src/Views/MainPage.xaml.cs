/*
 * Hosts the app's five main tabs, publishes each tab page into AppGlobalState, and reacts to tab
 * switches. When the user switches tabs, the handler picks a MessagingCenter message from the
 * selected tab's title, so the target page can reload its data. For the message and moments tabs
 * it also stops the map timer and starts a delay timer. On each appearance it shows the login page
 * if no login flag is stored.
 */
using System;

using ObroTia.Utils;
using ObroTia.Global;

using Xamarin.Forms;
using Xamarin.Essentials;

namespace ObroTia.Views
{
    public partial class MainPage : TabbedPage
    {
        public MainPage()
        {

            InitializeComponent();
            // Children are read by position, so these assignments depend on the tab order in the
            // markup; `as` stores null if the child at an index is a different type.
            AppGlobalState.Page_Home = Children[0] as Home;
            AppGlobalState.Page_AllMsg = Children[1] as AllMsg;
            AppGlobalState.Page_PetMap = Children[2] as PetMap;
            AppGlobalState.Page_FriendsCircle = Children[3] as FriendsCircle;
            AppGlobalState.Page_Setting = Children[4] as Setting;
            this.CurrentPageChanged += OnCurrentPageChanged;
        }

        protected void OnCurrentPageChanged(object sender, EventArgs e)
        {
            int i = this.Children.IndexOf(this.CurrentPage);
            // Matching is on the displayed title, so a tab whose title differs from these literals
            // falls to default and sends nothing.
            switch (this.Children[i].Title)
            {
                case "首页":
                    MessagingCenter.Send(this, "LoadActivePet");
                    break;
                case "消息":
                    MessagingCenter.Send(this, "LoadMsgToMe");

                    // Only these two tabs change timers here; switching back to the map tab does
                    // not re-enable pTimerMap in this handler.
                    AppGlobalState.pTimerMap.Enabled = false;
                    AppGlobalState.pTimerForLoadMsgListDelay.Enabled = true;
                    break;
                case "地图":
                    MessagingCenter.Send(this, "LoadMyMapInfo");
                    break;
                case "宠友圈":
                    MessagingCenter.Send(this, "LoadFriendsMoments");

                    AppGlobalState.pTimerMap.Enabled = false;
                    AppGlobalState.pTimerForLoadFriendMomentsDelay.Enabled = true;
                    break;
                case "设置":
                    MessagingCenter.Send(this, "LoadMyInfo");
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Preferences returns false when "UserLogin" was never stored, so a fresh install always
        /// gets the login page pushed modally.
        /// </summary>
        protected async override void OnAppearing()
        {
            base.OnAppearing();

            //判断是否登录
            if (!Preferences.Get("UserLogin", false))
            {
                //未登录，跳转到登录页
                await this.Navigation.PushModalAsync(PageUtils.GetPage_UserLogin());
            }
        }

        //首页
        private void PgHome_Appearing(object sender, EventArgs e)
        {
        }

        //消息页
        private void PgMsg_Appearing(object sender, EventArgs e)
        {
        }

        //地图页
        private void PgPetMap_Appearing(object sender, EventArgs e)
        {
        }

        //朋友圈页
        private void PgFriendsCircle_Appearing(object sender, EventArgs e)
        {
        }

        //设置页
        private void PgSetting_Appearing(object sender, EventArgs e)
        {
        }

    }

}
