// Stand-in for Mono.Android's Android.OS, Android.Runtime, Android.Util, Android.Net and Android.Manifest, and for
// the Java classes the app calls (java.io.File, java.util.Locale).
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
            public const string WakeLock = "android.permission.WAKE_LOCK";
        }
    }
}

namespace Android.OS
{
    public sealed class Bundle
    {
    }

    public class Build
    {
        /// <summary>
        /// A fixed name, unlike Android, which gives the device's own model.
        /// </summary>
        public static string Model => "CheckIn stand-in";

        /// <summary>A stable serial number made from the host name.</summary>
        public static string Serial => Phone.HostName.Aggregate(14695981039346656037UL, (h, c) => (h ^ c) * 1099511628211UL).ToString("X16");

        public static class VERSION
        {
            /// <summary>
            /// Fixed here, where Android gives the running system's release.
            /// </summary>
            public static string Release => "9";
        }
    }

    public static class Environment
    {
        public const string DirectoryDownloads = "Download";

        /// <summary>A folder below the phone's folder: storage/TYPE.</summary>
        public static Java.IO.File GetExternalStoragePublicDirectory(string type)
        {
            // Creates storage/TYPE when it is missing, unlike Android, which can return a folder
            // that does not exist yet.
            return new Java.IO.File(Directory.CreateDirectory(Path.Combine(Phone.Folder, "storage", type)).FullName);
        }
    }

    public sealed class StrictMode
    {
        /// <summary>
        /// The policy is ignored here, unlike Android, which applies it to the process.
        /// </summary>
        public static void SetVmPolicy(VmPolicy policy)
        {
        }

        public sealed class VmPolicy
        {
            public sealed class Builder
            {
                public VmPolicy Build() => new VmPolicy();
            }
        }
    }

    [Flags]
    public enum WakeLockFlags
    {
        Full = 0x1a
    }

    public class PowerManager
    {
        public WakeLock NewWakeLock(WakeLockFlags levelAndFlags, string tag) => new WakeLock();

        public class WakeLock
        {
            public void Acquire() => DeviceOutput.WriteLine("WAKELOCK on");

            public void Release() => DeviceOutput.WriteLine("WAKELOCK off");
        }
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }
}

namespace Android.Util
{
    /// <summary>Android's log; the app only imports the namespace.</summary>
    public static class Log
    {
    }
}

namespace Android.Net
{
    public class Uri
    {
        private Uri(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public static Uri FromFile(Java.IO.File file) => new Uri(file.AbsolutePath);

        public override string ToString() => "file://" + Path;
    }
}

namespace Java.IO
{
    public class File
    {
        public File(string path)
        {
            AbsolutePath = System.IO.Path.GetFullPath(path);
        }

        public string AbsolutePath { get; }

        /// <summary>
        /// No permission changes here; the result only says whether the file exists.
        /// </summary>
        public bool SetReadable(bool readable, bool ownerOnly) => System.IO.File.Exists(AbsolutePath);

        public bool Delete()
        {
            var exists = System.IO.File.Exists(AbsolutePath);
            System.IO.File.Delete(AbsolutePath);
            return exists;
        }
    }
}

namespace Java.Util
{
    public class Locale
    {
        private readonly string name;

        private Locale(string name)
        {
            this.name = name;
        }

        /// <summary>The current culture, e.g. de-CH becomes de_CH.</summary>
        public static Locale Default => new Locale(CultureInfo.CurrentCulture.Name.Replace('-', '_'));

        public override string ToString() => name;
    }
}
