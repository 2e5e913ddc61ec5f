// Stand-in for Plugin.CurrentActivity (not served by the registry): holds the activity.
namespace Plugin.CurrentActivity
{
    public class CrossCurrentActivity
    {
        public static CrossCurrentActivity Current { get; private set; } = new CrossCurrentActivity();

        public global::Android.App.Activity Activity { get; set; }

        public void Init(global::Android.App.Activity activity, global::Android.OS.Bundle bundle) => Activity = activity;

        internal static void Reset() => Current = new CrossCurrentActivity();
    }
}
