// Stand-in for Plugin.Geolocator (the phone's GPS). Positions come from a file of `lat,lng` lines (an optional
// third field is the accuracy in metres) named by the setting OBROTIA_GPS_FILE (or GpsReplay.File). While
// listening, one line is replayed per listener interval (the first at once, as a GPS gives its first fix) and raised
// as PositionChanged on the thread that started listening (Android calls back on that thread's looper); a line that
// does not parse is a lost signal and raises PositionError. The file is read again at each interval: after its last
// line the position holds until lines are added (the phone moves on).
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Geolocator.Abstractions;

namespace Plugin.Geolocator.Abstractions
{
    public class Position
    {
        public Position() { }
        public Position(double latitude, double longitude) { Latitude = latitude; Longitude = longitude; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double Accuracy { get; set; }
    }

    public class PositionEventArgs : EventArgs
    {
        public PositionEventArgs(Position position) { Position = position; }
        public Position Position { get; }
    }

    public class PositionErrorEventArgs : EventArgs { }

    public enum ActivityType { Other, Fitness }

    public class ListenerSettings
    {
        public ActivityType ActivityType { get; set; }
        public bool AllowBackgroundUpdates { get; set; }
        public bool DeferLocationUpdates { get; set; }
        public double? DeferralDistanceMeters { get; set; }
        public TimeSpan? DeferralTime { get; set; }
        public bool ListenForSignificantChanges { get; set; }
        public bool PauseLocationUpdatesAutomatically { get; set; }
    }

    public interface IGeolocator
    {
        double DesiredAccuracy { get; set; }
        bool IsListening { get; }
        bool IsGeolocationAvailable { get; }
        bool IsGeolocationEnabled { get; }
        event EventHandler<PositionEventArgs> PositionChanged;
        event EventHandler<PositionErrorEventArgs> PositionError;
        Task<Position> GetLastKnownLocationAsync();
        Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance, bool includeHeading, ListenerSettings listenerSettings);
        Task<bool> StopListeningAsync();
    }
}

namespace Plugin.Geolocator
{
    public static class CrossGeolocator
    {
        public static IGeolocator Current { get; } = new GpsReplay();
    }

    public class GpsReplay : IGeolocator
    {
        // The file of positions.
        public static string File { get; } = Environment.GetEnvironmentVariable("OBROTIA_GPS_FILE");

        readonly object gate = new object();
        Timer timer;
        SynchronizationContext listener;    // the thread that started listening, where the events are raised
        int next;           // index of the next line to replay
        Position last;      // the latest replayed position

        public double DesiredAccuracy { get; set; } = 10;
        public bool IsListening { get { lock (gate) return timer != null; } }
        public bool IsGeolocationAvailable => true;
        // Location is switched on when there is a position source.
        public bool IsGeolocationEnabled => !string.IsNullOrEmpty(File) && System.IO.File.Exists(File);

        public event EventHandler<PositionEventArgs> PositionChanged;
        public event EventHandler<PositionErrorEventArgs> PositionError;

        public Task<Position> GetLastKnownLocationAsync()
        {
            lock (gate)
            {
                if (last != null) return Task.FromResult(last);
                var lines = ReadLines();
                return Task.FromResult(lines.Length > 0 ? Parse(lines[0]) : null);
            }
        }

        public Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance, bool includeHeading, ListenerSettings listenerSettings)
        {
            lock (gate)
            {
                if (timer != null) return Task.FromResult(false);
                listener = SynchronizationContext.Current;
                timer = new Timer(_ => Tick(), null, TimeSpan.Zero, minimumTime);
                return Task.FromResult(true);
            }
        }

        public Task<bool> StopListeningAsync()
        {
            lock (gate)
            {
                if (timer == null) return Task.FromResult(false);
                timer.Dispose();
                timer = null;
                return Task.FromResult(true);
            }
        }

        void Tick()
        {
            Position position;
            lock (gate)
            {
                var lines = ReadLines();
                if (timer == null || next >= lines.Length) return;
                position = Parse(lines[next++]);
                if (position != null) last = position;
            }
            SendOrPostCallback raise = _ =>
            {
                if (!IsListening) return;
                if (position != null) PositionChanged?.Invoke(this, new PositionEventArgs(position));
                else PositionError?.Invoke(this, new PositionErrorEventArgs());
            };
            if (listener != null) listener.Post(raise, null); else raise(null);
        }

        static string[] ReadLines() =>
            !string.IsNullOrEmpty(File) && System.IO.File.Exists(File) ? System.IO.File.ReadAllLines(File) : new string[0];

        Position Parse(string line)
        {
            var parts = line.Split(',');
            if (parts.Length < 2
                || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)
                || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var lng))
                return null;
            var accuracy = DesiredAccuracy;
            if (parts.Length > 2) double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out accuracy);
            return new Position(lat, lng) { Accuracy = accuracy };
        }
    }
}
