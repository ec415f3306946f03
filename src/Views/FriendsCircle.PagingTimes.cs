using System;
using ObroTia.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObroTia.Views
{
#if OTHER_APP_VERSION // the class carries [XamlCompilation] once, in FriendsCircle.xaml.cs
    [XamlCompilation(XamlCompilationOptions.Compile)]
#endif
    public partial class FriendsCircle : ContentPage
    {
        /// <summary>
        /// Static fields hold one shared set of paging timestamps for every instance of this page,
        /// all starting at the time the class loads.
        /// </summary>
        public static DateTime G_LastNewMsgTime = DateTime.Now;
        public static DateTime G_LastOldMsgTime = DateTime.Now;
        public static DateTime G_LastNewDiscoveryTime = DateTime.Now;
        public static DateTime G_LastOldDiscoveryTime = DateTime.Now;
        /// <summary>
        /// Starts false, so discovery counts as not yet loaded.
        /// </summary>
        private static bool bDiscoveryLoaded = false;

    }
}
