// Stand-in for Plugin.BLE (the phone's Bluetooth LE radio): CrossBluetoothLE.Current, its Adapter, and the
// devices, services and characteristics it hands out, all served by the simulated collars of Collar.cs.
// - Scanning raises DeviceDiscovered once per collar in range (first after ~100 ms) and ends after ScanTimeout ms,
//   or earlier on StopScanningForDevicesAsync / cancellation. Bluetooth switched off (OBROTIA_BLUETOOTH=off) makes
//   State Off and scanning and connecting throw.
// - Connecting takes the collar's ConnectDelayMs (State Connecting, then Connected) and throws
//   DeviceConnectionException when the collar is out of range or its id is unknown.
// - As on Android, each scan hands out new device objects, and each object has a link of its own.
// - The collar offers one service (CollarSimulator.ServiceUuid) with a write characteristic (WriteUuid) and a notify
//   characteristic (NotifyUuid). A frame written to the first is answered by the collar; the reply frame comes
//   ReplyDelayMs later as ValueUpdated on the second, if the link is still up and updates were started.
// - A link that drops without DisconnectDeviceAsync (SimulatedCollar.DropConnection, or InRange = false) raises
//   Adapter.DeviceConnectionLost.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Exceptions;
using Plugin.BLE.Simulation;

namespace Plugin.BLE
{
    public static class CrossBluetoothLE
    {
        public static IBluetoothLE Current { get; } = new BluetoothLE();
    }

    sealed class BluetoothLE : IBluetoothLE
    {
        public BluetoothState State => CollarSimulator.BluetoothOn ? BluetoothState.On : BluetoothState.Off;
        public IAdapter Adapter => Plugin.BLE.Adapter.Instance;
    }

    sealed class Adapter : IAdapter
    {
        internal static readonly Adapter Instance = new Adapter();

        readonly object gate = new object();
        readonly Dictionary<Guid, Device> devices = new Dictionary<Guid, Device>();
        readonly List<Device> handedOut = new List<Device>();
        CancellationTokenSource scan;

        public int ScanTimeout { get; set; } = 10000;
        public event EventHandler<DeviceEventArgs> DeviceDiscovered;
        public event EventHandler<DeviceErrorEventArgs> DeviceConnectionLost;

        // One device object per collar per scan, as Plugin.BLE's discovered devices, so that everyone holding it sees
        // the same State.
        Device DeviceFor(SimulatedCollar collar)
        {
            lock (gate)
            {
                if (!devices.TryGetValue(collar.Id, out var device))
                    handedOut.Add(devices[collar.Id] = device = new Device(collar));
                device.Collar = collar;
                return device;
            }
        }

        public async Task StartScanningForDevicesAsync(CancellationToken cancellationToken = default)
        {
            if (!CollarSimulator.BluetoothOn) throw new InvalidOperationException("Bluetooth is off.");
            var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            lock (gate) { scan?.Cancel(); scan = cts; devices.Clear(); }
            var seen = new HashSet<Guid>();
            var end = DateTime.UtcNow.AddMilliseconds(ScanTimeout);
            try
            {
                while (true)
                {
                    var left = (int)Math.Max(0, (end - DateTime.UtcNow).TotalMilliseconds);
                    await Task.Delay(Math.Min(100, left), cts.Token).ConfigureAwait(false);
                    foreach (var collar in CollarSimulator.Snapshot())
                        if (collar.InRange && seen.Add(collar.Id))
                            DeviceDiscovered?.Invoke(this, new DeviceEventArgs { Device = DeviceFor(collar) });
                    if (left <= 100) break;
                }
            }
            catch (OperationCanceledException) { }
            finally
            {
                lock (gate) { if (scan == cts) scan = null; }
                cts.Dispose();
            }
        }

        public Task StopScanningForDevicesAsync()
        {
            lock (gate) { scan?.Cancel(); scan = null; }
            return Task.CompletedTask;
        }

        public async Task ConnectToDeviceAsync(IDevice device, CancellationToken cancellationToken = default)
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            var d = (Device)device;
            if (!CollarSimulator.BluetoothOn) throw new DeviceConnectionException(d.Id, d.Name, "Bluetooth is off.");
            if (d.State == DeviceState.Connected) return;
            if (!d.Collar.InRange) throw new DeviceConnectionException(d.Id, d.Name, d.Name + " is out of range.");
            d.State = DeviceState.Connecting;
            try
            {
                await Task.Delay(d.Collar.ConnectDelayMs, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                d.State = DeviceState.Disconnected;
                throw;
            }
            if (!d.Collar.InRange)
            {
                d.State = DeviceState.Disconnected;
                throw new DeviceConnectionException(d.Id, d.Name, d.Name + " is out of range.");
            }
            d.State = DeviceState.Connected;
        }

        public async Task<IDevice> ConnectToKnownDeviceAsync(Guid deviceGuid, CancellationToken cancellationToken = default)
        {
            var collar = CollarSimulator.Find(deviceGuid);
            if (collar == null) throw new DeviceConnectionException(deviceGuid, "", "No device " + deviceGuid + " is known.");
            var device = DeviceFor(collar);
            await ConnectToDeviceAsync(device, cancellationToken).ConfigureAwait(false);
            return device;
        }

        public Task DisconnectDeviceAsync(IDevice device)
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            ((Device)device).Unlink();
            return Task.CompletedTask;
        }

        // The link to the collar dropped on its own, for every object that held it.
        internal void Lose(SimulatedCollar collar)
        {
            List<Device> lost;
            lock (gate) lost = handedOut.FindAll(d => d.Id == collar.Id && d.State != DeviceState.Disconnected);
            foreach (var device in lost)
            {
                device.Unlink();
                DeviceConnectionLost?.Invoke(this, new DeviceErrorEventArgs { Device = device });
            }
        }
    }

    sealed class Device : IDevice
    {
        readonly Service service;
        volatile DeviceState state;

        internal Device(SimulatedCollar collar)
        {
            Collar = collar;
            service = new Service(this);
        }

        internal SimulatedCollar Collar { get; set; }
        public Guid Id => Collar.Id;
        public string Name => Collar.Name;
        public DeviceState State { get => state; internal set => state = value; }

        public Task<IService> GetServiceAsync(Guid id, CancellationToken cancellationToken = default)
        {
            if (State != DeviceState.Connected) throw new InvalidOperationException(Name + " is not connected.");
            return Task.FromResult<IService>(id == CollarSimulator.ServiceUuid ? service : null);
        }

        internal void Unlink()
        {
            State = DeviceState.Disconnected;
            service.Notify.Updating = false;
        }
    }

    sealed class Service : IService
    {
        internal Service(Device device)
        {
            Device = device;
            Write = new Characteristic(this, CollarSimulator.WriteUuid);
            Notify = new Characteristic(this, CollarSimulator.NotifyUuid);
        }

        internal Characteristic Write { get; }
        internal Characteristic Notify { get; }
        public Guid Id => CollarSimulator.ServiceUuid;
        public IDevice Device { get; }

        public Task<ICharacteristic> GetCharacteristicAsync(Guid id) =>
            Task.FromResult<ICharacteristic>(id == Write.Id ? Write : id == Notify.Id ? Notify : null);
    }

    sealed class Characteristic : ICharacteristic
    {
        readonly Service service;

        internal Characteristic(Service service, Guid id)
        {
            this.service = service;
            Id = id;
        }

        public Guid Id { get; }
        public IService Service => service;
        public byte[] Value { get; private set; } = new byte[0];
        internal volatile bool Updating;
        public event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;

        Device Device => (Device)service.Device;

        public Task<bool> WriteAsync(byte[] data, CancellationToken cancellationToken = default)
        {
            if (this != service.Write) throw new InvalidOperationException("Characteristic " + Id + " cannot be written.");
            var device = Device;
            if (device.State != DeviceState.Connected) throw new InvalidOperationException(device.Name + " is not connected.");
            Value = (byte[])data.Clone();
            var reply = device.Collar.Answer(Value);
            if (reply != null)
            {
                var delay = device.Collar.ReplyDelayMs;
                Task.Run(async () =>
                {
                    await Task.Delay(delay).ConfigureAwait(false);
                    service.Notify.Deliver(reply);
                });
            }
            return Task.FromResult(true);
        }

        void Deliver(byte[] reply)
        {
            if (Device.State != DeviceState.Connected || !Updating) return;
            Value = reply;
            ValueUpdated?.Invoke(this, new CharacteristicUpdatedEventArgs(this));
        }

        public Task StartUpdatesAsync(CancellationToken cancellationToken = default)
        {
            if (this != service.Notify) throw new InvalidOperationException("Characteristic " + Id + " does not notify.");
            if (Device.State != DeviceState.Connected) throw new InvalidOperationException(Device.Name + " is not connected.");
            Updating = true;
            return Task.CompletedTask;
        }

        public Task StopUpdatesAsync(CancellationToken cancellationToken = default)
        {
            Updating = false;
            return Task.CompletedTask;
        }
    }
}
