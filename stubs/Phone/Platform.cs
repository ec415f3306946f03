// Stand-in for the phone: Xamarin.Forms' platform part (what Forms.Init does on Android), headless, on the UiThread.
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace ObroTia.PhoneHost
{
    public class PlatformServices : IPlatformServices
    {
        readonly UiThread ui;
        public PlatformServices(UiThread ui) { this.ui = ui; }

        public bool IsInvokeRequired => !ui.IsCurrent;
        public string RuntimePlatform => Device.Android;
        /// <summary>
        /// Fixed at Light in this stub, whereas on Android Forms reports the device's own dark or
        /// light setting.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;
        public event Action<Uri> UriOpened;
        public event Action Quit;

        public void BeginInvokeOnMainThread(Action action) => ui.Enqueue(action);

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => ui.Enqueue(() =>
            {
                if (callback()) timer.Change(interval, Timeout.InfiniteTimeSpan); else timer.Dispose();
            }));
            timer.Change(interval, Timeout.InfiniteTimeSpan);
        }

        public Ticker CreateTicker() => new UiTicker(ui);
        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
        public string GetHash(string input) => GetMD5Hash(input);
        public string GetMD5Hash(string input) =>
            BitConverter.ToString(MD5.HashData(Encoding.UTF8.GetBytes(input))).Replace("-", "").ToLowerInvariant();

        // Android's default text sizes, in device-independent units.
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            NamedSize.Micro => 10, NamedSize.Small => 14, NamedSize.Medium => 17, NamedSize.Large => 22,
            NamedSize.Body => 16, NamedSize.Header => 96, NamedSize.Title => 24, NamedSize.Subtitle => 16,
            NamedSize.Caption => 12, _ => 14
        };

        public Color GetNamedColor(string name) => Color.Default;
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => new HttpClient().GetStreamAsync(uri, cancellationToken);
        public IIsolatedStorageFile GetUserStoreForApplication() => new AppStorage();
        /// <summary>
        /// Only raises UriOpened in this stub, whereas on Android Forms starts an activity that
        /// opens the address.
        /// </summary>
        public void OpenUriAction(Uri uri) => UriOpened?.Invoke(uri);
        public void QuitApplication() => Quit?.Invoke();

        // Nothing is drawn, so a view asks for the room its text would take on a phone.
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            string text = (view as Label)?.Text ?? (view as Button)?.Text ?? (view as Entry)?.Text ?? "";
            // This is a rough width guess rather than a measured native view as on Android: a
            // Label reading "OK" asks for 8 × 2 + 16 = 32 units (at most widthConstraint), and
            // every view asks for a height of 40.
            return new SizeRequest(new Size(Math.Min(widthConstraint, 8 * text.Length + 16), 40));
        }
    }

    /// <summary>The app's private storage (Forms keeps its image cache there): a folder in the temp directory.</summary>
    class AppStorage : IIsolatedStorageFile
    {
        static readonly string root = Path.Combine(Path.GetTempPath(), "ObroTia-phone-storage");
        static string At(string path) => Path.Combine(root, path);
        public Task CreateDirectoryAsync(string path) => Task.FromResult(Directory.CreateDirectory(At(path)));
        public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(At(path)));
        public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(At(path)));
        public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(At(path))));
        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => OpenFileAsync(path, mode, access, FileShare.Read);
        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) =>
            Task.FromResult<Stream>(new FileStream(At(path), mode, access, share));
    }

    /// <summary>Drives Forms' animations at 60 frames a second on the UI thread.</summary>
    class UiTicker : Ticker
    {
        readonly UiThread ui;
        Timer timer;
        public UiTicker(UiThread ui) { this.ui = ui; }
        protected override void EnableTimer() => timer = new Timer(_ => ui.Enqueue(() => SendSignals()), null, 16, 16);
        protected override void DisableTimer() { timer?.Dispose(); timer = null; }
    }

    /// <summary>A 1080x1920 phone screen at 3x.</summary>
    class PhoneDeviceInfo : DeviceInfo
    {
        public override Size PixelScreenSize => new Size(1080, 1920);
        public override Size ScaledScreenSize => new Size(360, 640);
        public override double ScalingFactor => 3;
    }

    /// <summary>The system styles Device.Styles names, as plain Forms styles.</summary>
    class SystemResources : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources()
        {
            var resources = new ResourceDictionary();
            foreach (var (key, size) in new[] { (Device.Styles.TitleStyleKey, 24.0), (Device.Styles.SubtitleStyleKey, 16.0),
                (Device.Styles.BodyStyleKey, 14.0), (Device.Styles.CaptionStyleKey, 12.0), (Device.Styles.ListItemTextStyleKey, 16.0),
                (Device.Styles.ListItemDetailTextStyleKey, 14.0) })
                resources[key] = new Style(typeof(Label)) { Setters = { new Setter { Property = Label.FontSizeProperty, Value = size } } };
            return resources;
        }
    }
}
