using Plugin.Geolocator;

namespace ObroTia.Utils
{
    public static class LocationUtils
    {
        /// <summary>
        /// True when the phone has a location service and it is switched on.
        /// </summary>
        public static bool IsLocationAvailable()
        {
            var locator = CrossGeolocator.Current;
            return locator.IsGeolocationAvailable && locator.IsGeolocationEnabled;
        }
    }
}
