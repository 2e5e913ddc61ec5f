// Stand-in for the phone itself: the installed app (package name, versions and granted permissions from the
// app's AndroidManifest.xml beside its assembly), the phone's name (this machine's host name) and its storage.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Xml.Linq;

namespace Android
{
    public static class Phone
    {
        private static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";

        public static Assembly App { get; private set; }
        public static string PackageName { get; private set; }
        public static string VersionName { get; private set; }
        public static int VersionCode { get; private set; }
        public static ISet<string> Permissions { get; private set; } = new HashSet<string>();

        public static string HostName => Dns.GetHostName();

        /// <summary>The phone's folder on this machine: $CHECKIN_DEVICE_DIR, else ~/.checkin-device.</summary>
        public static string Folder { get; } = System.Environment.GetEnvironmentVariable("CHECKIN_DEVICE_DIR")
            ?? Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".checkin-device");

        /// <summary>Installs the app: reads the manifest that its build copied beside the assembly.</summary>
        internal static void Install(Assembly app)
        {
            App = app;
            // The app's own files (its Documents folder, where the database lies) are on the phone.
            Directory.CreateDirectory(Path.Combine(Folder, "Documents"));
            System.Environment.SetEnvironmentVariable("HOME", Folder);
            var manifest = XDocument.Load(Path.Combine(Path.GetDirectoryName(app.Location), "AndroidManifest.xml")).Root;
            PackageName = (string)manifest.Attribute("package");
            VersionName = (string)manifest.Attribute(AndroidNs + "versionName");
            VersionCode = (int?)manifest.Attribute(AndroidNs + "versionCode") ?? 0;
            Permissions = new HashSet<string>(manifest.Elements("uses-permission").Select(e => (string)e.Attribute(AndroidNs + "name")));
        }

        /// <summary>The name of the app's raw resource with this id (its Resource.Raw constant).</summary>
        internal static string RawName(int id)
        {
            var raw = App?.GetTypes().FirstOrDefault(t => t.Name == "Raw" && t.DeclaringType?.Name == "Resource");
            var field = raw?.GetFields().FirstOrDefault(f => f.IsLiteral && (int)f.GetRawConstantValue() == id);
            return field?.Name ?? id.ToString();
        }

        /// <summary>One line of text as the screen shows it.</summary>
        internal static string OneLine(string text) => (text ?? "").Replace("\r", "").Replace("\n", "\\n");
    }
}
