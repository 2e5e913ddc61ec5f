// Stand-in for ZXing.Net.Mobile and ZXing.Net.Mobile.Forms (not served by the registry): the camera is the device's;
// what it reads comes in through Camera.Read (a ZXing.Result from ZXing.Net).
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

        public static void Initialize(object application) { }

        public Task<Result> Scan()
        {
            Waiting = new TaskCompletionSource<Result>();
            return Waiting.Task;
        }

        /// <summary>The device's way in: completes a waiting scan; false when none waits.</summary>
        public static bool Complete(Result result)
        {
            var waiting = Waiting;
            if (waiting == null) return false;
            Waiting = null;
            waiting.SetResult(result);
            return true;
        }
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

        public void AutoFocus() { }
        public void AutoFocus(int x, int y) { }

        /// <summary>The device's way in: the camera read a code.</summary>
        public void RaiseScanResult(Result result) => OnScanResult?.Invoke(result);
    }
}
