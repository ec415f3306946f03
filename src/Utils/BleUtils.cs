// The collar's Bluetooth layer: finds collars, connects to them and speaks the command protocol of BleCommand.
// Every frame, both ways, is [cmd][len][payload: len bytes][sum], sum = low byte of the sum of the other bytes.
// The collar answers each command on the notify characteristic with a frame of the same cmd:
//   03 GET_IMEI        -> the IMEI, ASCII digits                       (CurrIMEI, NewIMEI)
//   04 GET_SIM_1/_2    -> [part 01|02] + that part of the SIM number   (CurrSIM_1/CurrSIM_2, NewSim_1/NewSim_2);
//                         the caller joins the parts into CurrSIM
//   05 GET_VERSION     -> the firmware version, ASCII text             (CurrVERSION, NewVersion)
//   06 CHG_DEVICESTATUS -> [mode][light] as set, the acknowledgement
//   09 GET_BATTERY     -> one byte, the charge in percent              (CurrBATTERY as decimal text, NewBattery)
//   0B GET_MACADDRESS  -> the 6 address bytes, most significant first  (CurrMACADDRESS "AA:BB:CC:DD:EE:FF", NewMacAddress)
// A Get* request clears its New* flag, writes the command and waits up to ReplyTimeout ms for the reply, which sets the
// value and raises the flag; without a reply it returns with the flag down and the callers ask again. A mode command
// throws when the collar does not acknowledge it, and the callers retry on the exception.
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using ObroTia.Global;

namespace ObroTia.Utils
{
    /// <summary>
    /// 宠物手环蓝牙操作
    /// </summary>
    public static class BleUtils
    {
        /// <summary>
        /// 手环的服务、写特征值、通知特征值
        /// </summary>
        private static readonly Guid ServiceUuid = Guid.Parse("0000ffe0-0000-1000-8000-00805f9b34fb");
        /// <summary>
        /// Commands are written to WriteUuid and replies come back on NotifyUuid.
        /// PrepareCharacteristic looks both up under ServiceUuid.
        /// </summary>
        private static readonly Guid WriteUuid = Guid.Parse("0000ffe1-0000-1000-8000-00805f9b34fb");
        private static readonly Guid NotifyUuid = Guid.Parse("0000ffe2-0000-1000-8000-00805f9b34fb");

        /// <summary>
        /// 手环的蓝牙名称前缀
        /// </summary>
        private const string PetDogDeviceName = "PetDog";

        /// <summary>
        /// This is in milliseconds and feeds Task.Delay in Request. After 1000 ms without a
        /// matching reply, Request returns null.
        /// </summary>
        private const int ReplyTimeout = 1000;

        /// <summary>
        /// The Curr* values are set only by CharacteristicNotify_ValueUpdated and cleared by Reset.
        /// CurrIMEI and CurrSIM can also be set from outside, and CurrSIM is never written in this
        /// class.
        /// </summary>
        public static string CurrIMEI { get; set; } = string.Empty;
        public static string CurrSIM_1 { get; private set; } = string.Empty;
        public static string CurrSIM_2 { get; private set; } = string.Empty;
        public static string CurrSIM { get; set; } = string.Empty;
        public static string CurrVERSION { get; private set; } = string.Empty;
        public static string CurrMACADDRESS { get; private set; } = string.Empty;
        public static string CurrBATTERY { get; private set; } = string.Empty;

        /// <summary>
        /// Each New* flag is true once a reply of its kind has been decoded since the matching Get*
        /// cleared it.
        /// </summary>
        public static bool NewIMEI { get; private set; }
        public static bool NewSim_1 { get; private set; }
        public static bool NewSim_2 { get; private set; }
        public static bool NewVersion { get; private set; }
        public static bool NewMacAddress { get; private set; }
        public static bool NewBattery { get; private set; }

        /// <summary>
        /// ReplyLock guards the PendingCmd/PendingReply pair that Request sets and the notify
        /// handler reads. Only one request is pending at a time: a second Request replaces the
        /// pair, so the first one can no longer be completed and ends at its timeout.
        /// </summary>
        private static readonly object ReplyLock = new object();
        private static byte PendingCmd;
        private static TaskCompletionSource<byte[]> PendingReply;

        /// <summary>
        /// 扫描手环，结果放入AppGlobalState.PetDogDeviceList
        /// </summary>
        public static async Task PrepareBLeForPetDogDevice(int ms)
        {
            // Scanning is refused unless Bluetooth is on, and the caller gets the exception.
            if (AppGlobalState.BLE.State != BluetoothState.On)
            {
                throw new InvalidOperationException("蓝牙不可用");
            }

            // The results of any earlier scan are dropped first. Removing the handler before
            // adding it keeps it subscribed once, even when this method is called repeatedly.
            AppGlobalState.PetDogDeviceList.Clear();
            AppGlobalState.BleAdapter.DeviceDiscovered -= BleAdapter_DeviceDiscovered;
            AppGlobalState.BleAdapter.DeviceDiscovered += BleAdapter_DeviceDiscovered;
            AppGlobalState.BleAdapter.ScanTimeout = ms;

            await AppGlobalState.BleAdapter.StartScanningForDevicesAsync();
        }

        private static void BleAdapter_DeviceDiscovered(object sender, DeviceEventArgs e)
        {
            // Only devices whose advertised name starts with "PetDog" are kept, and unnamed
            // devices are skipped.
            if (e.Device.Name != null && e.Device.Name.StartsWith(PetDogDeviceName))
            {
                // The lock makes the check and the add one step, so a device reported several
                // times is listed once, matched by Id.
                lock (AppGlobalState.PetDogDeviceList)
                {
                    if (!AppGlobalState.PetDogDeviceList.Any(d => d.Id == e.Device.Id))
                    {
                        AppGlobalState.PetDogDeviceList.Add(e.Device);
                    }
                }
            }
        }

        /// <summary>
        /// 停止扫描
        /// </summary>
        public static async Task CancelPrepareBLeForPetDogDevice()
        {
            // The handler is detached before the scan stops, so discoveries reported late no
            // longer reach the list.
            AppGlobalState.BleAdapter.DeviceDiscovered -= BleAdapter_DeviceDiscovered;
            await AppGlobalState.BleAdapter.StopScanningForDevicesAsync();
        }

        /// <summary>
        /// 停止扫描并清空扫描结果
        /// </summary>
        public static async Task ClearBLE()
        {
            // The scan is stopped before the list is cleared, so no discovery can refill it
            // afterwards.
            await CancelPrepareBLeForPetDogDevice();
            AppGlobalState.PetDogDeviceList.Clear();
        }

        /// <summary>
        /// 清空读到的手环信息
        /// </summary>
        public static void Reset()
        {
            // Only the decoded values, the flags and the last frame are cleared here. The
            // connection and the characteristics stay as they are.
            CurrIMEI = CurrSIM_1 = CurrSIM_2 = CurrSIM = CurrVERSION = CurrMACADDRESS = CurrBATTERY = string.Empty;
            NewIMEI = NewSim_1 = NewSim_2 = NewVersion = NewMacAddress = NewBattery = false;
            AppGlobalState.BytesNotify = null;
        }

        /// <summary>
        /// 连接扫描到的手环
        /// </summary>
        public static async Task ConnectPegDogDevice(IDevice device)
        {
            // Connects first, then resolves the service and characteristics and starts
            // notifications.
            await AppGlobalState.BleAdapter.ConnectToDeviceAsync(device);
            await PrepareCharacteristic(device);
        }

        /// <summary>
        /// 按设备ID连接已知的手环
        /// </summary>
        public static async Task ConnectPegDogDevice(Guid deviceId)
        {
            var device = await AppGlobalState.BleAdapter.ConnectToKnownDeviceAsync(deviceId);
            await PrepareCharacteristic(device);
        }

        private static async Task PrepareCharacteristic(IDevice device)
        {
            // CurrDevice is set before the service check, so it stays set even when the device
            // turns out not to carry the collar service.
            AppGlobalState.CurrDevice = device;
            AppGlobalState.Service = await device.GetServiceAsync(ServiceUuid);
            if (AppGlobalState.Service == null)
            {
                throw new InvalidOperationException(device.Name + " 不是宠物手环");
            }
            AppGlobalState.CharacteristicWrite = await AppGlobalState.Service.GetCharacteristicAsync(WriteUuid);
            AppGlobalState.CharacteristicNotify = await AppGlobalState.Service.GetCharacteristicAsync(NotifyUuid);

            // Unsubscribing first means a reconnect to the same characteristic does not attach the
            // handler twice, which would decode every reply twice.
            AppGlobalState.CharacteristicNotify.ValueUpdated -= CharacteristicNotify_ValueUpdated;
            AppGlobalState.CharacteristicNotify.ValueUpdated += CharacteristicNotify_ValueUpdated;
            // The list keeps each subscribed characteristic once, so DisconnectPegDogDevice can
            // find it and unsubscribe it.
            if (!AppGlobalState.CharacteristicNotifyList.Contains(AppGlobalState.CharacteristicNotify))
            {
                AppGlobalState.CharacteristicNotifyList.Add(AppGlobalState.CharacteristicNotify);
            }
            // Without enabled notifications ValueUpdated never fires, and every Request would time
            // out.
            await AppGlobalState.CharacteristicNotify.StartUpdatesAsync();
        }

        /// <summary>
        /// 断开手环
        /// </summary>
        public static async Task DisconnectPegDogDevice(IDevice device)
        {
            // Only characteristics of this device are handled. ToList copies them, so removing
            // items inside the loop does not disturb the enumeration.
            foreach (var characteristic in AppGlobalState.CharacteristicNotifyList.Where(c => c.Service.Device.Id == device.Id).ToList())
            {
                characteristic.ValueUpdated -= CharacteristicNotify_ValueUpdated;
                await characteristic.StopUpdatesAsync();
                AppGlobalState.CharacteristicNotifyList.Remove(characteristic);
            }
            await AppGlobalState.BleAdapter.DisconnectDeviceAsync(device);
        }

        public static async Task GetIMEI()
        {
            // The flag is cleared first, so a true flag after the await means a reply arrived for
            // this request.
            NewIMEI = false;
            await Request(BleCommand.GET_IMEI);
        }

        public static async Task GetSimNumber_1()
        {
            NewSim_1 = false;
            // The SIM number arrives in two parts, requested separately; each reply raises only
            // its own flag.
            await Request(BleCommand.GET_SIM_1);
        }

        public static async Task GetSimNumber_2()
        {
            NewSim_2 = false;
            await Request(BleCommand.GET_SIM_2);
        }

        public static async Task GetVersion()
        {
            NewVersion = false;
            await Request(BleCommand.GET_VERSION);
        }

        public static async Task GetMacAddress()
        {
            NewMacAddress = false;
            await Request(BleCommand.GET_MACADDRESS);
        }

        public static async Task GetBattery()
        {
            NewBattery = false;
            // CurrBATTERY is also cleared, so no earlier charge value remains readable when the
            // collar does not answer.
            CurrBATTERY = string.Empty;
            await Request(BleCommand.GET_BATTERY);
        }

        public static Task SetDeviceStatusHomeLightOff()
        {
            // Each mode helper passes its fixed command to SetDeviceStatus, which checks the
            // echoed acknowledgement.
            return SetDeviceStatus(BleCommand.CHG_DEVICESTATUS_HOME_LIGHTOFF);
        }

        public static Task SetDeviceStatusWalkLightOn()
        {
            return SetDeviceStatus(BleCommand.CHG_DEVICESTATUS_WALK_LIGHTON);
        }

        public static Task SetDeviceStatusTrackLightOn()
        {
            return SetDeviceStatus(BleCommand.CHG_DEVICESTATUS_TRACK_LIGHTON);
        }

        /// <summary>
        /// 切换模式，手环未确认时抛出异常
        /// </summary>
        private static async Task SetDeviceStatus(string command)
        {
            // The command bytes are [cmd][len][mode][light]..., so frame[2] and frame[3] are the
            // two payload bytes the collar must echo back.
            var frame = HexToBytes(command);
            var ack = await Request(command);
            // A null result means Request ran into its timeout.
            if (ack == null)
            {
                throw new TimeoutException("手环未响应");
            }
            // The acknowledgement must be exactly the two bytes that were sent, in the same order.
            if (ack.Length != 2 || ack[0] != frame[2] || ack[1] != frame[3])
            {
                throw new InvalidOperationException("手环未切换到所需状态");
            }
        }

        /// <summary>
        /// 写入指令并等待回复，返回回复的数据部分，超时返回null
        /// </summary>
        private static async Task<byte[]> Request(string command)
        {
            var characteristic = AppGlobalState.CharacteristicWrite;
            if (characteristic == null)
            {
                // Nothing can be sent before PrepareCharacteristic has stored a write
                // characteristic.
                throw new InvalidOperationException("手环未连接");
            }

            var frame = HexToBytes(command);
            // The notify handler completes this task while it holds ReplyLock. Asynchronous
            // continuations keep Request from resuming inline on that thread with the lock still
            // taken.
            var reply = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The pending command is registered before the write, so a reply that arrives right
            // after the write is not missed.
            lock (ReplyLock)
            {
                PendingCmd = frame[0];
                PendingReply = reply;
            }

            try
            {
                await characteristic.WriteAsync(frame);
                // Whichever finishes first wins. The delay task is not cancelled and simply runs
                // out.
                var done = await Task.WhenAny(reply.Task, Task.Delay(ReplyTimeout));
                return done == reply.Task ? reply.Task.Result : null;
            }
            finally
            {
                // The pair is cleared only if it still belongs to this call, so a newer Request's
                // pending reply is not wiped.
                lock (ReplyLock)
                {
                    if (PendingReply == reply)
                    {
                        PendingReply = null;
                    }
                }
            }
        }

        /// <summary>
        /// 收到手环的回复
        /// </summary>
        private static void CharacteristicNotify_ValueUpdated(object sender, CharacteristicUpdatedEventArgs e)
        {
            var frame = e.Characteristic.Value;
            // A frame needs at least cmd, len and sum, a len equal to its length minus 3, and a
            // matching checksum. For example, 09 01 50 5A passes: len 1 = 4 - 3, and 09 + 01 + 50
            // = 5A. Its payload 50 is then stored as CurrBATTERY "80".
            if (frame == null || frame.Length < 3 || frame[1] != frame.Length - 3 || frame[frame.Length - 1] != CheckSum(frame, frame.Length - 1))
            {
                return;
            }
            // Every valid frame is kept here, whatever its command.
            AppGlobalState.BytesNotify = frame;

            // The payload is the len bytes after cmd and len; the checksum byte is left out.
            var payload = frame.Skip(2).Take(frame[1]).ToArray();
            switch (frame[0])
            {
                case 0x03: // GET_IMEI
                    CurrIMEI = Encoding.ASCII.GetString(payload);
                    NewIMEI = true;
                    break;
                case 0x04: // GET_SIM_1 / GET_SIM_2
                    // The first payload byte selects the part, and the rest is ASCII. A part byte
                    // other than 1 or 2, or an empty payload, leaves both parts and flags
                    // untouched.
                    if (payload.Length > 0 && payload[0] == 1)
                    {
                        CurrSIM_1 = Encoding.ASCII.GetString(payload, 1, payload.Length - 1);
                        NewSim_1 = true;
                    }
                    else if (payload.Length > 0 && payload[0] == 2)
                    {
                        CurrSIM_2 = Encoding.ASCII.GetString(payload, 1, payload.Length - 1);
                        NewSim_2 = true;
                    }
                    break;
                case 0x05: // GET_VERSION
                    CurrVERSION = Encoding.ASCII.GetString(payload);
                    NewVersion = true;
                    break;
                case 0x09: // GET_BATTERY
                    // A battery reply of any other length is ignored, and NewBattery stays false.
                    if (payload.Length == 1)
                    {
                        CurrBATTERY = payload[0].ToString();
                        NewBattery = true;
                    }
                    break;
                case 0x0B: // GET_MACADDRESS
                    if (payload.Length == 6)
                    {
                        // BitConverter gives uppercase hex pairs joined by '-', for example
                        // "AA-BB-CC-DD-EE-FF", which become colon-separated.
                        CurrMACADDRESS = BitConverter.ToString(payload).Replace('-', ':');
                        NewMacAddress = true;
                    }
                    break;
            }

            // Decoding happens first, so when Request resumes the Curr value and the flag are
            // already set. Frames with a different cmd still update values but do not complete the
            // pending request.
            lock (ReplyLock)
            {
                if (PendingReply != null && PendingCmd == frame[0])
                {
                    PendingReply.TrySetResult(payload);
                }
            }
        }

        private static byte CheckSum(byte[] bytes, int count)
        {
            // The sum is taken in an int and truncated to its low byte. For example, 0xF0 + 0x20 =
            // 0x110 gives 0x10.
            int sum = 0;
            for (int i = 0; i < count; i++)
            {
                sum += bytes[i];
            }
            return (byte)sum;
        }

        //16进制字符串转byte[]
        private static byte[] HexToBytes(string hexString)
        {
            // Two hex characters make one byte, so "0300" gives {0x03, 0x00}. Because of the
            // integer division, a trailing odd character is ignored.
            byte[] returnBytes = new byte[hexString.Length / 2];
            for (int i = 0; i < returnBytes.Length; i++)
            {
                returnBytes[i] = Convert.ToByte(hexString.Substring(i * 2, 2), 16);
            }
            return returnBytes;
        }
    }
}
