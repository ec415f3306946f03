namespace ObroTia.Global
{
    /// <summary>
    /// 关于设备状态的说明：三种状态
    /// </summary>
    public static class DeviceStatus
    {
        /// <summary>
        /// 在家，home
        /// </summary>
        public const string Home = "home";

        /// <summary>
        /// 遛狗，walk
        /// </summary>
        public const string Walk = "walk";

        /// <summary>
        /// 寻找，track
        /// </summary>
        public const string Track = "track";

        /// <summary>
        /// 设备未连接（特定情况下使用，比如，宠物没有添加设备，用户自己的手机没有连接设备）
        /// </summary>
        public const string NoDevice = "nodevice";

        /// <summary>
        /// 设备无法连接，比如关机状态
        /// </summary>
        public const string Disconnect = "disconnect";

    }
}
