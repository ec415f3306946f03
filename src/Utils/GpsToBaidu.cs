/*
 * Converts a GPS point in two stages. wgs2gcj adds latitude and longitude offsets from
 * TransformLat and TransformLon, taken around 105°E 35°N and turned into degrees with radii of
 * curvature built from A and EE. gcj2bd then nudges the result's radius and angle in polar form
 * and adds fixed shifts. OutOfChina is a plain bounding-box test.
 */
using System;

namespace ObroTia.Utils
{
    /// <summary>
    /// WGS-84 (GPS) to the Baidu map's BD-09 coordinates, through GCJ-02. Points outside China are
    /// not shifted.
    /// </summary>
    public static class GpsToBaidu
    {
        private const double A = 6378245.0;
        private const double EE = 0.00669342162296594323;
        private const double XPi = Math.PI * 3000.0 / 180.0;

        /// <returns>[0] = BD-09 latitude, [1] = BD-09 longitude</returns>
        public static double[] wgs2bd(double lat, double lon)
        {
            // Outside the box the input is returned as is, with no GCJ step either.
            if (OutOfChina(lat, lon))
                return new[] { lat, lon };
            double[] gcj = wgs2gcj(lat, lon);
            return gcj2bd(gcj[0], gcj[1]);
        }

        private static double[] wgs2gcj(double lat, double lon)
        {
            // The transforms work on the offset of the point from 105°E, 35°N.
            double dLat = TransformLat(lon - 105.0, lat - 35.0);
            double dLon = TransformLon(lon - 105.0, lat - 35.0);
            double radLat = lat / 180.0 * Math.PI;
            double magic = Math.Sin(radLat);
            magic = 1 - EE * magic * magic;
            double sqrtMagic = Math.Sqrt(magic);
            // The latitude offset is divided by the meridian radius A(1-EE)/(1-EE·sin²φ)^1.5 times
            // π/180. The longitude offset is divided by the parallel radius A/√(1-EE·sin²φ)·cosφ
            // times π/180.
            dLat = (dLat * 180.0) / ((A * (1 - EE)) / (magic * sqrtMagic) * Math.PI);
            dLon = (dLon * 180.0) / (A / sqrtMagic * Math.Cos(radLat) * Math.PI);
            return new[] { lat + dLat, lon + dLon };
        }

        private static double[] gcj2bd(double lat, double lon)
        {
            // Longitude and latitude are treated as Cartesian x and y, and the radius z and angle
            // theta are perturbed before 0.0065 and 0.006 are added.
            double z = Math.Sqrt(lon * lon + lat * lat) + 0.00002 * Math.Sin(lat * XPi);
            double theta = Math.Atan2(lat, lon) + 0.000003 * Math.Cos(lon * XPi);
            return new[] { z * Math.Sin(theta) + 0.006, z * Math.Cos(theta) + 0.0065 };
        }

        private static bool OutOfChina(double lat, double lon)
        {
            // This is a rectangle in degrees, not a border, so some points just outside China
            // still fall inside it.
            return lon < 72.004 || lon > 137.8347 || lat < 0.8293 || lat > 55.8271;
        }

        private static double TransformLat(double x, double y)
        {
            double ret = -100.0 + 2.0 * x + 3.0 * y + 0.2 * y * y + 0.1 * x * y + 0.2 * Math.Sqrt(Math.Abs(x));
            ret += (20.0 * Math.Sin(6.0 * x * Math.PI) + 20.0 * Math.Sin(2.0 * x * Math.PI)) * 2.0 / 3.0;
            ret += (20.0 * Math.Sin(y * Math.PI) + 40.0 * Math.Sin(y / 3.0 * Math.PI)) * 2.0 / 3.0;
            ret += (160.0 * Math.Sin(y / 12.0 * Math.PI) + 320 * Math.Sin(y * Math.PI / 30.0)) * 2.0 / 3.0;
            return ret;
        }

        private static double TransformLon(double x, double y)
        {
            double ret = 300.0 + x + 2.0 * y + 0.1 * x * x + 0.1 * x * y + 0.1 * Math.Sqrt(Math.Abs(x));
            ret += (20.0 * Math.Sin(6.0 * x * Math.PI) + 20.0 * Math.Sin(2.0 * x * Math.PI)) * 2.0 / 3.0;
            ret += (20.0 * Math.Sin(x * Math.PI) + 40.0 * Math.Sin(x / 3.0 * Math.PI)) * 2.0 / 3.0;
            ret += (150.0 * Math.Sin(x / 12.0 * Math.PI) + 300.0 * Math.Sin(x / 30.0 * Math.PI)) * 2.0 / 3.0;
            return ret;
        }
    }
}
