// Stand-in for Xamarin.Forms' Android platform (Xamarin.Forms.Platform.Android): Forms.Init with the platform services
// and FormsAppCompatActivity with LoadApplication.
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Android;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static global::Android.Content.Context Context { get; private set; }

        public static bool IsInitialized { get; private set; }

        public static void Init(global::Android.Content.Context activity, global::Android.OS.Bundle bundle)
        {
            Context = activity;
            Device.PlatformServices = new Platform.Android.AndroidPlatformServices();
            Device.Info = new Platform.Android.AndroidDeviceInfo();
            // This stub always sets Phone; the real Forms.Init picks Phone or Tablet from the
            // device's screen size.
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, Platform.Android.SystemResourcesProvider>();
            // Scans the loaded assemblies for [assembly: Dependency] and the like, as the real Init does.
            Registrar.RegisterAll(new Type[0]);
            IsInitialized = true;
        }

        /// <summary>Forgets the session: Forms.Context, Application.Current and DependencyService's registrations.</summary>
        internal static void Reset()
        {
            Context = null;
            IsInitialized = false;
            // A fresh phone: the next DependencyService.Get scans the loaded assemblies again.
            foreach (var name in new[] { "DependencyTypes", "DependencyImplementations" })
            {
                var field = typeof(DependencyService).GetField(name, BindingFlags.NonPublic | BindingFlags.Static);
                field.FieldType.GetMethod("Clear").Invoke(field.GetValue(null), null);
            }
            typeof(DependencyService).GetField("s_initialized", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            Application.ClearCurrent();
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        public static int TabLayoutResource { get; set; }

        public static int ToolbarResource { get; set; }

        /// <summary>Shows the app's pages on the device's screen; the app starts once OnCreate has returned.</summary>
        protected void LoadApplication(Application application)
        {
            Screen.Load(application ?? throw new ArgumentNullException(nameof(application)));
            MainThread.Current.Enqueue(() =>
            {
                application.SendStart();
                Screen.Update();
            });
        }
    }

    internal sealed class AndroidPlatformServices : IPlatformServices
    {
        public bool IsInvokeRequired => !MainThread.Current.IsCurrent;

        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action) => MainThread.Current.Enqueue(action);

        public Ticker CreateTicker() => new AndroidTicker();

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        // Only UriImageSource uses these; this screen loads no images.
        public string GetHash(string input) => throw new NotSupportedException();

        public string GetMD5Hash(string input) => throw new NotSupportedException();

        /// <summary>Android's sizes in sp.</summary>
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Medium: return 18;
                case NamedSize.Large: return 22;
                case NamedSize.Header: return 96;
                case NamedSize.Title: return 24;
                case NamedSize.Caption: return 12;
                default: return 14;
            }
        }

        public Color GetNamedColor(string name) => Color.Default;

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();

        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();

        /// <summary>
        /// Opening a link throws here, while the real Android service starts an activity for the
        /// URI.
        /// </summary>
        public void OpenUriAction(Uri uri) => throw new NotSupportedException();

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            var main = MainThread.Current;
            Task.Delay(interval).ContinueWith(_ => main.Enqueue(() =>
            {
                if (callback())
                {
                    StartTimer(interval, callback);
                }
            }));
        }

        public void QuitApplication()
        {
        }

        /// <summary>
        /// Every view measures 100 by 40 here, whatever its content and the constraints; the real
        /// service measures the native view.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(100, 40));
    }

    /// <summary>Animations off (as in the phone's developer options): they jump to their end.</summary>
    internal sealed class AndroidTicker : Ticker
    {
        public override bool SystemEnabled => false;

        protected override void EnableTimer()
        {
        }

        protected override void DisableTimer()
        {
        }
    }

    internal sealed class AndroidDeviceInfo : DeviceInfo
    {
        /// <summary>
        /// Fixed at 1080 by 1920 pixels, 360 by 640 units and a factor of 3; the real DeviceInfo
        /// reads these from the display.
        /// </summary>
        public override Size PixelScreenSize => new Size(1080, 1920);

        public override Size ScaledScreenSize => new Size(360, 640);

        public override double ScalingFactor => 3;
    }

    internal sealed class SystemResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }
}
