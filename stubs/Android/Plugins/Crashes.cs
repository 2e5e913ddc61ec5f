// Stand-in for Microsoft.AppCenter.Crashes (not served by the registry): a tracked error is a line on the device's output.
using System;
using System.Collections.Generic;

namespace Microsoft.AppCenter.Crashes
{
    public static class Crashes
    {
        public static void TrackError(Exception exception, IDictionary<string, string> properties = null)
        {
            Android.DeviceOutput.WriteLine("CRASH " + exception);
        }
    }
}
