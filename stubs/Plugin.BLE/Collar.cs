// Stand-in for the Bluetooth pet collar itself (the hardware the app binds and drives), as seen by Plugin.BLE.
// CollarSimulator.Collars lists the collars near the phone; by default one, from these settings:
//   OBROTIA_COLLAR_IMEI     the collar's IMEI (unset or empty = no collar near the phone)
//   OBROTIA_COLLAR_SIM      its SIM card number (ICCID); default "8986" + the last 16 digits of the IMEI
//   OBROTIA_COLLAR_VERSION  its firmware version; default "V1.0.0"
//   OBROTIA_COLLAR_MAC      its Bluetooth address, 12 hex digits with or without ':'/'-'; default derived from the IMEI
//   OBROTIA_COLLAR_BATTERY  its charge in percent (0..100); default 80
//   OBROTIA_BLUETOOTH       "off" switches the phone's Bluetooth off
//   OBROTIA_COLLAR_SILENT   commands the collar does not answer, hex codes separated by commas (e.g. "04")
// Its device Id is derived from the IMEI (MD5) and its Name is "PetDog_" + the last 4 IMEI digits, so both stay the
// same across runs.
//
// Protocol (src/Utils/BleCommand.cs): every frame, both ways, is [cmd][len][payload: len bytes][sum], where sum is the
// low byte of the sum of all other bytes. The collar ignores frames that do not check out and commands it does not
// know. It answers with the same cmd:
//   03 GET_IMEI        request no payload      reply: the IMEI, ASCII digits
//   04 GET_SIM_1/_2    request [part 01|02]    reply: [part] + that part of the SIM number, ASCII digits. Part 1 is
//                                              the first half (rounded up), part 2 the rest: a 20-digit ICCID goes
//                                              10 + 10, so each reply fits one 20-byte BLE packet
//   05 GET_VERSION     request no payload      reply: the version, ASCII text
//   06 CHG_DEVICESTATUS request [mode][light]  mode 00 home / 01 walk / 02 track, light 00 off / 01 on; the collar
//                                              keeps both, shows them (a line "[collar NAME] mode walk, light on" on
//                                              the console, where the user sees the collar) and replies [mode][light]
//                                              as its acknowledgement
//   09 GET_BATTERY     request [01]            reply: one byte, the charge in percent
//   0B GET_MACADDRESS  request [01]            reply: the 6 address bytes, most significant first
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Plugin.BLE.Simulation
{
    public enum CollarMode : byte { Home = 0, Walk = 1, Track = 2 }

    public class SimulatedCollar
    {
        string mac;
        volatile bool inRange = true;

        public SimulatedCollar(string imei)
        {
            Imei = imei;
            Id = IdFor(imei);
            Name = "PetDog_" + (imei.Length > 4 ? imei.Substring(imei.Length - 4) : imei);
            Sim = "8986" + imei.PadLeft(16, '0').Substring(imei.PadLeft(16, '0').Length - 16);
            Version = "V1.0.0";
            var id = Id.ToByteArray();
            id[0] |= 0xC0;
            MacAddress = BitConverter.ToString(id, 0, 6);
        }

        public Guid Id { get; }
        public string Name { get; }
        public string Imei { get; }
        /// <summary>The whole SIM number; the protocol carries it in two parts.</summary>
        public string Sim { get; set; }
        public string Sim1 => Sim.Substring(0, (Sim.Length + 1) / 2);
        public string Sim2 => Sim.Substring((Sim.Length + 1) / 2);
        public string Version { get; set; }
        /// <summary>"AA:BB:CC:DD:EE:FF"; set with 12 hex digits, with or without separators.</summary>
        public string MacAddress { get => mac; set => mac = BitConverter.ToString(MacBytes(value)).Replace('-', ':'); }
        public int Battery { get; set; } = 80;
        /// <summary>The mode and light the last mode command set.</summary>
        public CollarMode Mode { get; set; } = CollarMode.Home;
        public bool Light { get; set; }
        public int ConnectDelayMs { get; } = 50;
        public int ReplyDelayMs { get; } = 30;
        /// <summary>The command codes this collar does not answer.</summary>
        public HashSet<byte> Silent { get; } = new HashSet<byte>();

        /// <summary>Near enough to be found and connected; going out of range drops the link.</summary>
        public bool InRange
        {
            get => inRange;
            set { inRange = value; if (!value) DropConnection(); }
        }

        /// <summary>Drops the link as if the collar went away: the adapter raises DeviceConnectionLost.</summary>
        public void DropConnection() => Adapter.Instance.Lose(this);

        /// <summary>The collar's reply to one written frame, or null when it does not answer.</summary>
        public byte[] Answer(byte[] frame)
        {
            if (frame == null || frame.Length < 3 || frame[1] != frame.Length - 3 || frame[frame.Length - 1] != Sum(frame, frame.Length - 1))
                return null;
            if (Silent.Contains(frame[0])) return null;
            var payload = frame.Skip(2).Take(frame[1]).ToArray();
            switch (frame[0])
            {
                case 0x03:
                    return Frame(0x03, Encoding.ASCII.GetBytes(Imei));
                case 0x04:
                    if (payload.Length != 1 || (payload[0] != 1 && payload[0] != 2)) return null;
                    return Frame(0x04, new[] { payload[0] }.Concat(Encoding.ASCII.GetBytes(payload[0] == 1 ? Sim1 : Sim2)).ToArray());
                case 0x05:
                    return Frame(0x05, Encoding.ASCII.GetBytes(Version));
                case 0x06:
                    if (payload.Length != 2 || payload[0] > 2 || payload[1] > 1) return null;
                    Mode = (CollarMode)payload[0];
                    Light = payload[1] == 1;
                    Console.WriteLine($"[collar {Name}] mode {Mode.ToString().ToLowerInvariant()}, light {(Light ? "on" : "off")}");
                    return Frame(0x06, payload);
                case 0x09:
                    return Frame(0x09, new[] { (byte)Math.Max(0, Math.Min(100, Battery)) });
                case 0x0B:
                    return Frame(0x0B, MacBytes(MacAddress));
                default:
                    return null;
            }
        }

        /// <summary>[cmd][len][payload][sum].</summary>
        public static byte[] Frame(byte cmd, byte[] payload)
        {
            var frame = new byte[payload.Length + 3];
            frame[0] = cmd;
            frame[1] = (byte)payload.Length;
            payload.CopyTo(frame, 2);
            frame[frame.Length - 1] = Sum(frame, frame.Length - 1);
            return frame;
        }

        static byte Sum(byte[] bytes, int count)
        {
            int sum = 0;
            for (int i = 0; i < count; i++) sum += bytes[i];
            return (byte)sum;
        }

        public static Guid IdFor(string imei)
        {
            using (var md5 = MD5.Create())
                return new Guid(md5.ComputeHash(Encoding.ASCII.GetBytes(imei)));
        }

        static byte[] MacBytes(string mac)
        {
            var hex = (mac ?? "").Replace(":", "").Replace("-", "");
            if (hex.Length != 12) throw new FormatException("A Bluetooth address has 12 hex digits: " + mac);
            return Enumerable.Range(0, 6).Select(i => byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber)).ToArray();
        }
    }

    public static class CollarSimulator
    {
        /// <summary>The collar's GATT service, and in it the characteristic the phone writes commands to and the one
        /// the collar notifies replies on.</summary>
        public static readonly Guid ServiceUuid = Guid.Parse("0000ffe0-0000-1000-8000-00805f9b34fb");
        public static readonly Guid WriteUuid = Guid.Parse("0000ffe1-0000-1000-8000-00805f9b34fb");
        public static readonly Guid NotifyUuid = Guid.Parse("0000ffe2-0000-1000-8000-00805f9b34fb");

        public static bool BluetoothOn { get; set; }
        /// <summary>The collars near the phone; lock it when changing it while the app runs.</summary>
        public static List<SimulatedCollar> Collars { get; } = new List<SimulatedCollar>();

        static CollarSimulator() => LoadSettings();

        /// <summary>(Re)reads the settings: Bluetooth on or off, and the one collar they describe.</summary>
        public static void LoadSettings()
        {
            BluetoothOn = !string.Equals(Environment.GetEnvironmentVariable("OBROTIA_BLUETOOTH"), "off", StringComparison.OrdinalIgnoreCase);
            lock (Collars)
            {
                Collars.Clear();
                var imei = Environment.GetEnvironmentVariable("OBROTIA_COLLAR_IMEI");
                if (string.IsNullOrEmpty(imei)) return;
                var collar = new SimulatedCollar(imei);
                var setting = Environment.GetEnvironmentVariable("OBROTIA_COLLAR_SIM");
                if (!string.IsNullOrEmpty(setting)) collar.Sim = setting;
                setting = Environment.GetEnvironmentVariable("OBROTIA_COLLAR_VERSION");
                if (!string.IsNullOrEmpty(setting)) collar.Version = setting;
                setting = Environment.GetEnvironmentVariable("OBROTIA_COLLAR_MAC");
                if (!string.IsNullOrEmpty(setting)) collar.MacAddress = setting;
                setting = Environment.GetEnvironmentVariable("OBROTIA_COLLAR_BATTERY");
                if (!string.IsNullOrEmpty(setting)) collar.Battery = int.Parse(setting, CultureInfo.InvariantCulture);
                setting = Environment.GetEnvironmentVariable("OBROTIA_COLLAR_SILENT");
                if (!string.IsNullOrEmpty(setting)) foreach (var code in setting.Split(',')) collar.Silent.Add(byte.Parse(code.Trim(), NumberStyles.HexNumber));
                Collars.Add(collar);
            }
        }

        internal static SimulatedCollar[] Snapshot()
        {
            lock (Collars) return Collars.ToArray();
        }

        internal static SimulatedCollar Find(Guid id) => Snapshot().FirstOrDefault(c => c.Id == id);
    }
}
