// Stand-in for Plugin.BLE's contracts (the phone's Bluetooth LE radio): the types the app and its BleUtils use.
// One IDevice object per collar per scan, so every holder of it sees the same link State. Replies of the collar come
// as ValueUpdated on the notify characteristic, on a thread-pool thread, only while StartUpdatesAsync is in force.
// The simulated radio and collars that serve these contracts are in Bluetooth.cs and Collar.cs.
using System;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE.Abstractions
{
    public enum DeviceState { Disconnected, Connecting, Connected, Limited }

    public enum BluetoothState { Unavailable, Off, On }
}

namespace Plugin.BLE.Abstractions.Contracts
{
    public interface IBluetoothLE
    {
        BluetoothState State { get; }
        IAdapter Adapter { get; }
    }

    public interface IAdapter
    {
        /// <summary>How long StartScanningForDevicesAsync listens, in milliseconds.</summary>
        int ScanTimeout { get; set; }
        event EventHandler<DeviceEventArgs> DeviceDiscovered;
        /// <summary>A link dropped without DisconnectDeviceAsync (out of range, collar off).</summary>
        event EventHandler<DeviceErrorEventArgs> DeviceConnectionLost;
        /// <summary>Listens for ScanTimeout ms (or until stopped or cancelled), raising DeviceDiscovered once per device.</summary>
        Task StartScanningForDevicesAsync(CancellationToken cancellationToken = default);
        Task StopScanningForDevicesAsync();
        /// <summary>Throws DeviceConnectionException when the device cannot be reached.</summary>
        Task ConnectToDeviceAsync(IDevice device, CancellationToken cancellationToken = default);
        /// <summary>Connects by id without a scan; throws DeviceConnectionException when the device cannot be reached.</summary>
        Task<IDevice> ConnectToKnownDeviceAsync(Guid deviceGuid, CancellationToken cancellationToken = default);
        Task DisconnectDeviceAsync(IDevice device);
    }

    public interface IDevice
    {
        Guid Id { get; }
        string Name { get; }
        DeviceState State { get; }
        /// <summary>The service with that UUID, or null; throws when the device is not connected.</summary>
        Task<IService> GetServiceAsync(Guid id, CancellationToken cancellationToken = default);
    }

    public interface IService
    {
        Guid Id { get; }
        IDevice Device { get; }
        /// <summary>The characteristic with that UUID, or null.</summary>
        Task<ICharacteristic> GetCharacteristicAsync(Guid id);
    }

    public interface ICharacteristic
    {
        Guid Id { get; }
        IService Service { get; }
        /// <summary>The last value written or notified.</summary>
        byte[] Value { get; }
        event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;
        /// <summary>Throws InvalidOperationException when the device is not connected.</summary>
        Task<bool> WriteAsync(byte[] data, CancellationToken cancellationToken = default);
        Task StartUpdatesAsync(CancellationToken cancellationToken = default);
        Task StopUpdatesAsync(CancellationToken cancellationToken = default);
    }
}

namespace Plugin.BLE.Abstractions.EventArgs
{
    using Plugin.BLE.Abstractions.Contracts;

    public class DeviceEventArgs : System.EventArgs
    {
        public IDevice Device { get; set; }
    }

    public class DeviceErrorEventArgs : DeviceEventArgs
    {
    }

    public class CharacteristicUpdatedEventArgs : System.EventArgs
    {
        public CharacteristicUpdatedEventArgs(ICharacteristic characteristic) { Characteristic = characteristic; }
        public ICharacteristic Characteristic { get; }
    }
}

namespace Plugin.BLE.Abstractions.Exceptions
{
    public class DeviceConnectionException : Exception
    {
        public DeviceConnectionException(Guid deviceId, string deviceName, string message) : base(message)
        {
            DeviceId = deviceId;
            DeviceName = deviceName;
        }

        public Guid DeviceId { get; }
        public string DeviceName { get; }
    }
}
