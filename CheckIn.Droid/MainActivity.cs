/*
 * Launcher activity that hosts the Xamarin.Forms app, locked to portrait. OnCreate initialises
 * Forms, registers an NLog layout renderer for the log directory, replaces the StrictMode VM
 * policy, initialises the current-activity and ZXing plugins, and only then loads App. It also
 * serves DependencyService: RequestWritePermissions polls a flag that OnRequestPermissionsResult
 * sets, SendLogsInMail opens a share chooser, and SleepLock holds or releases a single full wake
 * lock.
 */
using System;
using System.Threading.Tasks;
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Runtime;
using Android.Support.V4.App;
using Android.Support.V4.Content;
using Android.OS;
using Android.Net;

using ZXing.Net.Mobile.Android;
using Java.IO;

namespace CheckIn.Droid
{
    [Activity(Label = "Telnoza CheckIn", Icon = "@drawable/icon", Theme = "@style/MainTheme", MainLauncher = true, 
        ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation
        , ScreenOrientation = ScreenOrientation.Portrait)]
    public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        /// <summary>
        /// Cleared just before the write-permission request and set by the permission callback for
        /// any request code.
        /// </summary>
        private bool PermissionAnswer;
        /// <summary>
        /// Null whenever no screen lock is held.
        /// </summary>
        private PowerManager.WakeLock wakeLock;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            // Must be set before base.OnCreate so the Forms activity inflates these layouts.
            TabLayoutResource = Resource.Layout.Tabbar;
            ToolbarResource = Resource.Layout.Toolbar;

            base.OnCreate(savedInstanceState);
            global::Xamarin.Forms.Forms.Init(this, savedInstanceState);
            string LogDir = "/data/data/telnoza.CheckIn/logs/";
            // Lets the NLog configuration use ${LogDir}. It is registered before LoadApplication
            // so loggers that App creates can resolve it.
            NLog.LayoutRenderers.LayoutRenderer.Register("LogDir", logEvent =>
            {
                return LogDir;
            });

            StrictMode.SetVmPolicy(new StrictMode.VmPolicy.Builder().Build());


            Plugin.CurrentActivity.CrossCurrentActivity.Current.Init(this, savedInstanceState);
            ZXing.Net.Mobile.Forms.Android.Platform.Init();
            ZXing.Mobile.MobileBarcodeScanner.Initialize(Application);
            LoadApplication(new CheckIn.App());
        }
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            // Raised for every request code, including the wake-lock request, and then forwarded
            // to PermissionsHandler.
            PermissionAnswer = true;
            PermissionsHandler.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }
        public async Task<bool> RequestWritePermissions()
        {
            if (ContextCompat.CheckSelfPermission(this, Manifest.Permission.WriteExternalStorage) != (int)Permission.Granted)
            {
                ActivityCompat.RequestPermissions(this, new String[] { Manifest.Permission.WriteExternalStorage }, 101);
                PermissionAnswer = false;
                // Polls every 500 ms until the callback fires. The check that follows reads the
                // real permission state, because the flag shows only that some answer arrived.
                while (!PermissionAnswer)
                {
                    await Task.Delay(500);
                }
            }
            return ContextCompat.CheckSelfPermission(this, Manifest.Permission.WriteExternalStorage) == (int)Permission.Granted;
        }
        public void SendLogsInMail(string _to, string _subject, string _text, string _logfilePath)
        {
            Java.IO.File LogsFile = new Java.IO.File(_logfilePath);
            Android.Net.Uri uri = Android.Net.Uri.FromFile(LogsFile);

            // Makes the copied file readable by every app, not only its owner, so the mail app can
            // open it.
            LogsFile.SetReadable(true, false);

            Intent email = new Intent(Intent.ActionSend);

            email.PutExtra(Intent.ExtraEmail, new string[] { _to });
               email.PutExtra(Intent.ExtraSubject, _subject);
            email.PutExtra(Intent.ExtraText, _text);

            // The wildcard type lets any app that handles ACTION_SEND appear in the chooser.
            email.SetType("*/*");
            email.PutExtra(Intent.ExtraStream, uri);
            email.AddFlags(ActivityFlags.GrantReadUriPermission);

            Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.StartActivity(Intent.CreateChooser(email, "Choose your email app:"));
        }

        public void SleepLock(bool _on)
        {
            // When permission is missing, this call only requests it and changes no lock, so the
            // caller must call SleepLock again later.
            if (ContextCompat.CheckSelfPermission(this, Manifest.Permission.WakeLock) != (int)Permission.Granted)
            {
                ActivityCompat.RequestPermissions(this, new String[] { Manifest.Permission.WakeLock }, 202);
                return;
            }

            if (_on)
            {
                PowerManager powerManager = (PowerManager)GetSystemService(Context.PowerService);
                // Each enable releases a lock still held before it creates a new one, and disable
                // clears the field, so only one lock is ever held and none is released twice.
                wakeLock?.Release();
                wakeLock = powerManager.NewWakeLock(WakeLockFlags.Full, "CheckInLock");
                wakeLock.Acquire();
            }
            else
            {
                // Turning the lock off when none is held does nothing.
                if (wakeLock != null)
                { wakeLock.Release(); wakeLock = null; }
            }
        }
    }
}
