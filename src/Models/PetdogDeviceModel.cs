/*
 * Describes one Bluetooth pet device. It pairs its identifiers, BLE address and battery level with
 * the Plugin.BLE IDevice handle used to reach it.
 */
using Plugin.BLE.Abstractions.Contracts;

namespace ObroTia.Models
{
    public class PetdogDeviceModel
    {
        public string DeviceID { get; set; }

        public string DeviceName { get; set; }

        public string IMEI { get; set; }

        public string BleAddress { get; set; }

        public int Battery { get; set; }

        public IDevice Device { get; set; }

        /// <summary>
        /// 表示设备的一种状态
        /// </summary>
        public string DeviceTips { get; set; }
    }
}
