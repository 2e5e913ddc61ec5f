// Stand-in for ZXing.Net.Mobile and ZXing.Net.Mobile.Forms (not served by the registry): the camera is the device's;
// what it reads comes in as a ZXing.Result (from ZXing.Net) through Complete or RaiseScanResult.
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ZXing.Mobile
{
    public class MobileBarcodeScanner
    {
        /// <summary>The scan that waits for the camera, if any.</summary>
        public static TaskCompletionSource<Result> Waiting { get; private set; }

        public bool UseCustomOverlay { get; set; }

        public static void Initialize(global::Android.App.Application application)
        {
        }

        public Task<Result> Scan()
        {
            Waiting = new TaskCompletionSource<Result>();
            return Waiting.Task;
        }

        /// <summary>The device's way in: completes a waiting scan; false when none waits.</summary>
        public static bool Complete(Result result)
        {
            var waiting = Waiting;
            if (waiting == null)
            {
                return false;
            }
            Waiting = null;
            waiting.SetResult(result);
            return true;
        }

        internal static void Reset() => Waiting = null;
    }
}

namespace ZXing.Net.Mobile.Forms
{
    public class ZXingScannerView : View
    {
        public delegate void ScanResultDelegate(Result result);

        public event ScanResultDelegate OnScanResult;
        public event Action<int, int> AutoFocusRequested;

        public bool IsAnalyzing { get; set; }
        public bool IsScanning { get; set; }

        public void AutoFocus()
        {
        }

        public void AutoFocus(int x, int y)
        {
        }

        /// <summary>The device's way in: the camera read a code.</summary>
        public void RaiseScanResult(Result result) => OnScanResult?.Invoke(result);
    }
}

namespace ZXing.Net.Mobile.Forms.Android
{
    public static class Platform
    {
        public static void Init()
        {
        }
    }
}

namespace ZXing.Net.Mobile.Android
{
    public static class PermissionsHandler
    {
        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, global::Android.Content.PM.Permission[] grantResults)
        {
        }
    }
}
