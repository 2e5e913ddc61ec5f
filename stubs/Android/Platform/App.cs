// Stand-in for Mono.Android's Android.App, Android.Content and Android.Content.PM: application, activity, context,
// intents and the package manager, as far as the app calls them.
using System;
using System.Collections.Generic;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;

namespace Android.App
{
    public class Application : Content.Context
    {
        /// <summary>The application context of the running app.</summary>
        public static Content.Context Context { get; internal set; }
    }

    public class Activity : Content.Context
    {
        public Application Application => (Application)global::Android.App.Application.Context;

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        /// <summary>The device's way in: the system creates the activity.</summary>
        internal void Create(Bundle savedInstanceState) => OnCreate(savedInstanceState);

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
        }

        /// <summary>Ends the activity's task; nothing on this device is left to close.</summary>
        public void FinishAffinity()
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
    }
}

namespace Android.Content
{
    public abstract class Context
    {
        public const string PowerService = "power";

        public string PackageName => Phone.PackageName;

        public PackageManager PackageManager { get; } = new PackageManager();

        /// <summary>
        /// Only "power" yields a service here and every other name gives null, unlike Android,
        /// which also hands out its other system services, such as the connectivity or audio
        /// manager.
        /// </summary>
        public object GetSystemService(string name) => name == PowerService ? new PowerManager() : null;

        /// <summary>Prints the intent (for a chooser, the intent it offers).</summary>
        public void StartActivity(Intent intent)
        {
            if (intent.Action == Intent.ActionChooser)
            {
                intent = (Intent)intent.Extras[Intent.ExtraIntent];
            }
            DeviceOutput.WriteLine("INTENT " + intent);
        }
    }

    [Flags]
    public enum ActivityFlags
    {
        GrantReadUriPermission = 1
    }

    public class Intent
    {
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string ExtraEmail = "android.intent.extra.EMAIL";
        public const string ExtraSubject = "android.intent.extra.SUBJECT";
        public const string ExtraText = "android.intent.extra.TEXT";
        public const string ExtraStream = "android.intent.extra.STREAM";
        public const string ExtraIntent = "android.intent.extra.INTENT";
        public const string ExtraTitle = "android.intent.extra.TITLE";

        public Intent(string action)
        {
            Action = action;
        }

        public string Action { get; }
        public string Type { get; private set; }
        public IDictionary<string, object> Extras { get; } = new Dictionary<string, object>();

        public static Intent CreateChooser(Intent target, string title)
        {
            return new Intent(ActionChooser).PutExtra(ExtraIntent, target).PutExtra(ExtraTitle, title);
        }

        public Intent PutExtra(string name, object value)
        {
            Extras[name] = value;
            return this;
        }

        public Intent SetType(string type)
        {
            Type = type;
            return this;
        }

        /// <summary>
        /// The flags are ignored and the intent comes back unchanged, unlike Android, which adds
        /// them to the intent's flags.
        /// </summary>
        public Intent AddFlags(ActivityFlags flags) => this;

        /// <summary>E.g. android.intent.action.SEND type=*/* EMAIL=[a@b.c] SUBJECT="Logs" STREAM=file:///x (exists)</summary>
        public override string ToString()
        {
            var parts = new List<string> { Action };
            if (Type != null)
            {
                parts.Add("type=" + Type);
            }
            foreach (var extra in Extras)
            {
                string value;
                switch (extra.Value)
                {
                    case string[] list:
                        value = "[" + string.Join(", ", list) + "]";
                        break;
                    case Net.Uri uri:
                        value = uri + (System.IO.File.Exists(uri.Path) ? " (exists)" : " (missing)");
                        break;
                    default:
                        value = "\"" + Phone.OneLine(extra.Value?.ToString()) + "\"";
                        break;
                }
                parts.Add(extra.Key.Replace("android.intent.extra.", "") + "=" + value);
            }
            return string.Join(" ", parts);
        }
    }
}

namespace Android.Content.PM
{
    public enum Permission
    {
        Denied = -1,
        Granted = 0
    }

    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenSize = 0x400
    }

    public enum ScreenOrientation
    {
        Portrait = 1
    }

    public class PackageInfo
    {
        public string VersionName { get; set; }
        public int VersionCode { get; set; }
    }

    public class PackageManager
    {
        /// <summary>
        /// Both arguments are ignored, so any package name gets the installed app's versions,
        /// unlike Android, which throws NameNotFoundException for a package that is not installed.
        /// </summary>
        public PackageInfo GetPackageInfo(string packageName, int flags)
        {
            return new PackageInfo { VersionName = Phone.VersionName, VersionCode = Phone.VersionCode };
        }
    }
}
