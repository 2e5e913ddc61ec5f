/*
 * Implements the shared IDependencyService contract on Android and registers it through the
 * assembly Dependency attribute so shared Xamarin.Forms code can resolve it. The three sound
 * methods share one MediaPlayer field and release the previous player before creating the next.
 * Device details come from Build fields, the default Bluetooth adapter, DNS and the package
 * manager. Log mailing, write permission and screen locking cast Forms.Context to MainActivity and
 * delegate to it, so that activity must be the current Forms context. The culture is worked out
 * once and then cached.
 */
using System;
using System.Threading.Tasks;
using System.Net;
using Android.App;
using Android.Bluetooth;
using static Android.OS.Build;
using Android.Content;
using Android.Content.PM;
using Xamarin.Forms;
using Android.Widget;
using CheckIn.Interfaces;
using Android.Media;
using Android.Util;
using System.IO;
using Android.OS;
using System.Globalization;

[assembly: Xamarin.Forms.Dependency(typeof(CheckIn.Droid.DependencyService))]

namespace CheckIn.Droid
{
    public class DependencyService : IDependencyService
    {
        public bool Found;
        /// <summary>
        /// Holds the player from the most recent Play call until the next Play call releases and
        /// replaces it.
        /// </summary>
        private MediaPlayer _mediaPlayer;
        /// <summary>
        /// Stays null until the first GetCurrentCultureInfo call fills it.
        /// </summary>
        private CultureInfo _cultureInfo;
		public bool PlaySuccess()
        {
            // Each call releases the earlier player before it creates the next one.
            _mediaPlayer?.Release();
            _mediaPlayer = MediaPlayer.Create(Android.App.Application.Context , CheckIn.Droid.Resource.Raw.positive);
            _mediaPlayer.Start();
            // Start only begins playback and returns at once, so true means playback started, not
            // that the sound finished.
            return true;
        }
        public bool PlayError()
        {
            _mediaPlayer?.Release();
            _mediaPlayer = MediaPlayer.Create(Android.App.Application.Context, CheckIn.Droid.Resource.Raw.negative);
            _mediaPlayer.Start();
            return true;
        }

        public bool PlayFound()
        {
            _mediaPlayer?.Release();
            _mediaPlayer = MediaPlayer.Create(Android.App.Application.Context, CheckIn.Droid.Resource.Raw.found);
            _mediaPlayer.Start();
            return true;
        }

        /// <summary>
        /// Uses the application context rather than an activity. The method always returns true.
        /// </summary>
        public bool ShowToast(string message)
        {
            Toast.MakeText(Android.App.Application.Context, message, ToastLength.Short).Show();

            return true;
        }
        public string GetIpAddress()
        {
            // Returns the first entry in resolver order, with no filtering by address family.
            var addresses = Dns.GetHostAddresses(Dns.GetHostName());
            if (addresses != null && addresses[0] != null)
            {
                return addresses[0].ToString();
            }
            else
                return null;
        }
        public string GetDeviceName()

        {

            // Reads the Bluetooth adapter's name, which is the name the user gave the device.
            return BluetoothAdapter.DefaultAdapter.Name;

        }
        public string GetDeviceModel()

        {

            // Model, like Serial below, comes from the static import of Android.OS.Build.
            return Model;



        }
        public string GetDevicePlatform()

        {

            return "Android";

        }
        public string GetAppVersion() {
            Context context = Android.App.Application.Context;
            PackageInfo pInfo = context.PackageManager.GetPackageInfo(context.PackageName, 0);
            // Joins the version name and code with a dot. For example, name "1.2" and code 7 give
            // "1.2.7".
            return string.Format("{0}.{1}", pInfo.VersionName, pInfo.VersionCode.ToString());
        }
        public string GetDeviceVersion()

        {

            return Android.OS.Build.VERSION.Release;

        }

        public string GetDeviceIdentifier()
        {
            return Serial;
        }

        /// <summary>
        /// FinishAffinity closes this activity and every activity below it in the same task.
        /// </summary>
        public bool CloseApp() {

            ((Activity)Forms.Context).FinishAffinity();
            return true;
        }

        /// <summary>
        /// Returns false only when write permission is refused. Otherwise it returns true once the
        /// mail chooser is launched, whether or not anything is sent.
        /// </summary>
        public async Task<bool> SendLogsInMail(string _to, string _subject, string _text, string _attachmentPath)
        {
            MainActivity activity = (MainActivity)Forms.Context;

            if (!await activity.RequestWritePermissions())
            {
                return false;
            }

            // Copy log-file in public dir
            string targetFilePath = System.IO.Path.Combine(global::Android.OS.Environment.
               GetExternalStoragePublicDirectory(global::Android.OS.Environment.DirectoryDownloads).AbsolutePath, "logfile.cvs");

            // Removes a copy left by an earlier call before the fresh copy is written.
            if (System.IO.File.Exists(targetFilePath))
            {
                var JavaFile = new Java.IO.File(targetFilePath);
                JavaFile.Delete();
            }

            using (var reader = new BinaryReader(new StreamReader(_attachmentPath).BaseStream))
            {
                using (var writer = new BinaryWriter(new FileStream(targetFilePath, FileMode.Create)))
                {
                    byte[] buffer = new byte[2048];
                    int length = 0;

                    // Copies in 2048-byte chunks until Read returns 0. A 5000-byte log is copied
                    // as 2048, 2048 and 904 bytes.
                    while ((length = reader.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        writer.Write(buffer, 0, length);
                    }
                }
            }

            // Sendemail

            activity.SendLogsInMail(_to, _subject, _text, targetFilePath);

            return true;

        }

        public CultureInfo GetCurrentCultureInfo()
        {
            // The locale is read only once, so a locale change after the first call is not picked
            // up.
            if (_cultureInfo == null)
            {
                // Java writes locales as "fr_CA", and this turns that into "fr-CA", which the next
                // step maps to "fr-FR". Any other language, such as "es_ES", falls through to
                // "de-DE".
                var netLanguage = Java.Util.Locale.Default.ToString().Replace("_", "-");
                if (netLanguage.StartsWith("en", StringComparison.InvariantCultureIgnoreCase))
                    netLanguage = "en-US";
                else
                    if (netLanguage.StartsWith("fr", StringComparison.InvariantCultureIgnoreCase))
                    netLanguage = "fr-FR";
                else
                    if (netLanguage.StartsWith("it", StringComparison.InvariantCultureIgnoreCase))
                    netLanguage = "it-IT";
                else
                    netLanguage = "de-DE";
                _cultureInfo = new CultureInfo(netLanguage);
            }
            return _cultureInfo;
        }

        public async Task<bool> GetWritePermissions()
        {
            MainActivity activity = (MainActivity)Forms.Context;
            // If permission is missing, this waits until the user answers the system dialog.
            return await activity.RequestWritePermissions();
        }

        public void IdleTimerDisable(bool _value)
        {
            MainActivity activity = (MainActivity)Forms.Context;
            // Displayautomatik abschalten
            activity.SleepLock(_value);
        }
    }
}
