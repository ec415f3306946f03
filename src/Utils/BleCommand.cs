namespace ObroTia.Utils
{
    /// <summary>
    /// 关于蓝牙指令的说明
    /// </summary>
    public static class BleCommand
    {
        /// <summary>
        /// 获取IMEI
        /// </summary>
        public const string GET_IMEI = "030003";

        /// <summary>
        /// 获取SIM 1
        /// </summary>
        public const string GET_SIM_1 = "04010106";

        /// <summary>
        /// 获取SIM 2
        /// </summary>
        public const string GET_SIM_2 = "04010207";

        /// <summary>
        /// 获取Version
        /// </summary>
        public const string GET_VERSION = "050005";

        /// <summary>
        /// 修改状态
        /// </summary>
        public const string CHG_DEVICESTATUS_HOME_LIGHTON = "0602000109";

        /// <summary>
        /// 修改状态
        /// </summary>
        public const string CHG_DEVICESTATUS_HOME_LIGHTOFF = "0602000008";

        /// <summary>
        /// 修改状态
        /// </summary>
        public const string CHG_DEVICESTATUS_WALK_LIGHTON = "060201010A";

        /// <summary>
        /// 修改状态
        /// </summary>
        public const string CHG_DEVICESTATUS_WALK_LIGHTOFF = "0602010009";

        /// <summary>
        /// 修改状态
        /// </summary>
        public const string CHG_DEVICESTATUS_TRACK_LIGHTON = "060202010B";

        /// <summary>
        /// 修改状态
        /// </summary>
        public const string CHG_DEVICESTATUS_TRACK_LIGHTOFF = "060202000A";

        /// <summary>
        /// 获取电量
        /// </summary>
        public const string GET_BATTERY = "0901010B";

        /// <summary>
        /// 获取设备蓝牙Mac地址
        /// </summary>
        public const string GET_MACADDRESS = "0B01010D";
    }
}
