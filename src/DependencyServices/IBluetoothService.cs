namespace ObroTia.DependencyServices
{
    /// <summary>
    /// Implemented per platform and resolved through DependencyService.
    /// </summary>
    public interface IBluetoothService
    {
        /// <summary>
        /// 开启蓝牙
        /// </summary>
        void OpenBluetooth();

        /// <summary>
        /// Is Bluetooth Enabled
        /// </summary>
        /// <returns></returns>
        bool IsBluetoothEnabled();
    }
}
