// Stand-in for Xamarin.Essentials (the phone's preferences, connectivity, app info and colour helpers).
// The package served here cannot be used: its netstandard build throws NotImplementedInReferenceAssemblyException
// off-device. Only the members the app calls: preferences kept in memory for the run, connectivity reporting Internet.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;

namespace Xamarin.Essentials
{
    public static class Preferences
    {
        static readonly ConcurrentDictionary<string, object> values = new ConcurrentDictionary<string, object>();

        public static string Get(string key, string defaultValue) => values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static bool Get(string key, bool defaultValue) => values.TryGetValue(key, out var v) && v is bool b ? b : defaultValue;
        public static void Set(string key, string value) { if (value == null) Remove(key); else values[key] = value; }
        public static void Set(string key, bool value) => values[key] = value;
        public static void Remove(string key) => values.TryRemove(key, out _);
        public static void Clear() => values.Clear();
    }

    public enum NetworkAccess { None, Internet }

    public static class Connectivity
    {
        // The phone here is online.
        public static NetworkAccess NetworkAccess { get; } = NetworkAccess.Internet;
    }

    public static class AppInfo
    {
        public static Version Version { get; } = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0);
    }

    public static class ColorConverters
    {
        // "#RRGGBB" or "#AARRGGBB".
        public static System.Drawing.Color FromHex(string hex)
        {
            var digits = hex.TrimStart('#');
            var argb = uint.Parse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            if (digits.Length == 6) argb |= 0xFF000000;
            return System.Drawing.Color.FromArgb(unchecked((int)argb));
        }
    }

    // Imported with `using static` by UserFeedback; nothing of it is used.
    public static class Permissions { }
}
