/*
 * Stores a device's last position in two forms: the raw WGS 84 Position and Baidu-coordinate
 * strings. Both are stamped with the local time of creation. The two-argument constructor derives
 * the Baidu strings through GpsToBaidu.wgs2bd.
 */
using Plugin.Geolocator.Abstractions;
using System;
using ObroTia.Utils;

namespace ObroTia.Global
{
    /// <summary>
    /// 设备最后位置（百度坐标系）
    /// </summary>
    public class LastBDPostion
    {
        public DateTime PostionTime;

        /// <summary>
        /// WGS 84 原始坐标
        /// </summary>
        public Position OriginalMapPosition;

        /// <summary>
        /// 经度, Longitude
        /// </summary>
        public string BDLongitude = string.Empty;

        /// <summary>
        /// 纬度，Latitude
        /// </summary>
        public string BDLatitude = string.Empty;

        /// <summary>
        /// With this constructor no conversion runs, so both Baidu strings stay empty.
        /// </summary>
        public LastBDPostion()
        {
            PostionTime = System.DateTime.Now;
            OriginalMapPosition = new Position();
            BDLongitude = string.Empty;
            BDLatitude = string.Empty;
        }

        /// <summary>
        /// 重载构造函数
        /// </summary>
        /// <param name="Latitude"></param>
        /// <param name="Longitude"></param>
        public LastBDPostion(Double Latitude, Double Longitude)
        {
            PostionTime = System.DateTime.Now;
            OriginalMapPosition = new Position(Latitude, Longitude);
            // wgs2bd's result holds latitude at index 0 and longitude at index 1, as the
            // assignments below read it.
            double[] dPosition = GpsToBaidu.wgs2bd(Latitude, Longitude);
            // double.ToString() formats with the current culture, so the decimal separator can
            // vary by device locale.
            BDLongitude = dPosition[1].ToString();
            BDLatitude = dPosition[0].ToString();
        }//end Method
    }
}
