// Stand-in for Mono.Android's Android.Widget, Android.Media and Android.Bluetooth and for the support library's
// ContextCompat/ActivityCompat: toasts and sounds are lines on the device's output; a permission is granted iff the
// app's manifest lists it.
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;

namespace Android.Widget
{
    public enum ToastLength
    {
        Short,
        Long
    }

    public class Toast
    {
        private string text;

        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast { text = text };

        public void Show() => DeviceOutput.WriteLine("TOAST " + Phone.OneLine(text));
    }
}

namespace Android.Media
{
    public class MediaPlayer
    {
        private int resId;

        public static MediaPlayer Create(Context context, int resId) => new MediaPlayer { resId = resId };

        public void Start() => DeviceOutput.WriteLine("SOUND " + Phone.RawName(resId));

        /// <summary>Frees the player; the stand-in holds nothing to free.</summary>
        public void Release()
        {
        }
    }
}

namespace Android.Bluetooth
{
    public class BluetoothAdapter
    {
        public static BluetoothAdapter DefaultAdapter => new BluetoothAdapter();

        /// <summary>The phone's name: this machine's host name.</summary>
        public string Name => Phone.HostName;
    }
}

namespace Android.Support.V4.Content
{
    public static class ContextCompat
    {
        public static int CheckSelfPermission(Context context, string permission)
        {
            return (int)(Phone.Permissions.Contains(permission) ? Permission.Granted : Permission.Denied);
        }
    }
}

namespace Android.Support.V4.App
{
    public static class ActivityCompat
    {
        /// <summary>The answer comes later on the main thread, as the system's dialog would give it.</summary>
        public static void RequestPermissions(Activity activity, string[] permissions, int requestCode)
        {
            var results = permissions.Select(p => (Permission)Support.V4.Content.ContextCompat.CheckSelfPermission(activity, p)).ToArray();
            MainThread.Current.Enqueue(() => activity.OnRequestPermissionsResult(requestCode, permissions, results));
        }
    }
}
