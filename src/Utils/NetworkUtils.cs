using Xamarin.Essentials;

namespace ObroTia.Utils
{
    public static class NetworkUtils
    {
        /// <summary>
        /// True when the phone can reach the internet.
        /// </summary>
        public static bool IsNetworkAvailable()
        {
            return Connectivity.NetworkAccess == NetworkAccess.Internet;
        }
    }
}
