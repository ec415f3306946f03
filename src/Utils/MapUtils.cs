/*
 * Computes the haversine great-circle distance on a sphere of radius EarthRadius. Note that the
 * parameter order is longitude before latitude.
 */
using System;

namespace ObroTia.Utils
{
    public static class MapUtils
    {
        private const double EarthRadius = 6371008.8;

        /// <summary>
        /// Great-circle distance in metres between two points given in degrees.
        /// </summary>
        public static double GetShortDistance(double lon1, double lat1, double lon2, double lat2)
        {
            double rad = Math.PI / 180.0;
            double dLat = (lat2 - lat1) * rad;
            double dLon = (lon2 - lon1) * rad;
            double h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                + Math.Cos(lat1 * rad) * Math.Cos(lat2 * rad) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            // Min stops rounding from pushing √h above 1, where Asin would return NaN. For
            // example, one degree of latitude along a meridian gives 2R·asin(sin 0.5°) ≈ 111,195
            // m.
            return 2 * EarthRadius * Math.Asin(Math.Min(1.0, Math.Sqrt(h)));
        }
    }
}
