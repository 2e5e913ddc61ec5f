// Stand-in for Android's launcher and the user's hands: starts the app's [Activity(MainLauncher = true)] on the main
// thread, then reads one input line at a time, each once the app has settled, and does what it says on the screen.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Android.App;
using Plugin.Connectivity;
using Plugin.CurrentActivity;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using ZXing.Mobile;
using ZXing.Net.Mobile.Forms;

namespace Android
{
    public static class Launcher
    {
        static Launcher()
        {
            AppDomain.CurrentDomain.UnhandledException += (sender, e) => DeviceOutput.WriteLine("CRASH " + e.ExceptionObject);
        }

        /// <summary>Runs one session of the app: returns when the input ends (and the app has settled).</summary>
        public static void Run(Assembly app, TextReader input, TextWriter output)
        {
            DeviceOutput.Writer = output;
            Phone.Install(app);
            Forms.Reset();
            var main = MainThread.Start();
            MainThread.WaitsForUser = () => Screen.OpenAlerts + (MobileBarcodeScanner.Waiting != null ? 1 : 0);
            try
            {
                var launcher = app.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
                // Only OnCreate runs here, with no saved state; Android goes on to call OnStart
                // and OnResume after it.
                main.Enqueue(() =>
                {
                    App.Application.Context = new App.Application();
                    ((Activity)Activator.CreateInstance(launcher)).Create(null);
                });
                while (true)
                {
                    main.WaitUntilSettled();
                    main.Send(_ => Screen.Flush(), null);
                    var line = input.ReadLine();
                    if (line == null)
                    {
                        break;
                    }
                    DeviceOutput.Write("> " + line);
                    main.Enqueue(() => Do(line));
                }
            }
            finally
            {
                main.Stop();
                Screen.Reset();
                Forms.Reset();
                MobileBarcodeScanner.Reset();
                CrossConnectivity.Reset();
                CrossCurrentActivity.Reset();
                App.Application.Context = null;
                DeviceOutput.Writer = Console.Out;
            }
        }

        /// <summary>One input line (see design.md: tap, type, pick, scan, ok/yes/no, back, network, show).</summary>
        private static void Do(string line)
        {
            var words = line.Trim().Split(new[] { ' ' }, 2);
            var rest = words.Length > 1 ? words[1] : "";
            var args = rest.Split(new[] { ' ' }, 2);
            var page = Screen.Shown;
            switch (words[0])
            {
                case "tap":
                    Tap(page, args[0], args.Length > 1 ? args[1] : null);
                    break;
                case "type":
                    if (Find(page, args[0]) is InputView input)
                    {
                        input.Text = args.Length > 1 ? args[1] : "";
                    }
                    break;
                case "pick":
                    if (Find(page, args[0]) is Picker picker && args.Length > 1 && int.TryParse(args[1], out var item))
                    {
                        picker.SelectedIndex = item;
                    }
                    break;
                case "scan":
                    var result = new ZXing.Result(rest, null, null, ZXing.BarcodeFormat.QR_CODE);
                    if (!MobileBarcodeScanner.Complete(result))
                    {
                        var camera = Screen.Views(page).OfType<ZXingScannerView>().FirstOrDefault();
                        if (camera == null)
                        {
                            Error("no camera is on");
                        }
                        camera?.RaiseScanResult(result);
                    }
                    break;
                case "ok":
                case "yes":
                case "no":
                    if (!Screen.Answer(words[0] != "no"))
                    {
                        Error("no alert is open");
                    }
                    break;
                case "back":
                    // With the camera's screen on top, back ends the scan without a result.
                    var root = Xamarin.Forms.Application.Current?.MainPage;
                    // With a single page left, back does nothing here, whereas Android's default
                    // back handling would finish the activity.
                    if (!MobileBarcodeScanner.Complete(null) && root != null && !root.SendBackButtonPressed()
                        && root.Navigation.NavigationStack.Count > 1)
                    {
                        root.Navigation.PopAsync();
                    }
                    break;
                case "network":
                    CrossConnectivity.Current.RaiseNetworkChanged();
                    break;
                case "show":
                    Screen.Print(page);
                    break;
                case "":
                    break;
                default:
                    Error("cannot do: " + line);
                    break;
            }
        }

        private static void Tap(Page page, string name, string row)
        {
            switch (Find(page, name))
            {
                case Button button when button.IsEnabled:
                    ((IButtonController)button).SendClicked();
                    break;
                case ToolbarItem item when item.IsEnabled:
                    ((IMenuItemController)item).Activate();
                    break;
                case ListView list when int.TryParse(row, out var index):
                    var cells = Screen.Cells(list);
                    if (index < 0 || index >= cells.Count)
                    {
                        Error(name + " has no row " + row);
                        break;
                    }
                    var rowButton = Screen.Views((cells[index] as ViewCell)?.View).OfType<Button>().FirstOrDefault();
                    if (rowButton != null)
                    {
                        ((IButtonController)rowButton).SendClicked();
                    }
                    else
                    {
                        list.NotifyRowTapped(index, cells[index]);
                    }
                    break;
                case null:
                    break;
                default:
                    Error(name + " cannot be tapped");
                    break;
            }
        }

        /// <summary>The element with this x:Name on the page; an error line if there is none.</summary>
        private static object Find(Page page, string name)
        {
            var found = page?.FindByName(name);
            if (found == null)
            {
                Error("no " + name + " on " + page?.GetType().Name);
            }
            return found;
        }

        private static void Error(string message) => DeviceOutput.WriteLine("ERROR " + message);
    }
}
