// Stand-in for Xamarin.Forms' Android renderers: the page that is shown gets IsPlatformEnabled and
// SendAppearing/SendDisappearing on push, pop and MainPage changes, alerts wait for an answer, and the page is printed
// as text lines on the device's output.
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Android;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    internal static class Screen
    {
        private static readonly object Subscriber = new object();
        private static readonly List<AlertArguments> Alerts = new List<AlertArguments>();
        private static Application app;
        private static NavigationPage hooked;
        private static Page shownRoot;
        private static bool pending;

        /// <summary>The page the user sees.</summary>
        public static Page Shown { get; private set; }

        public static int OpenAlerts
        {
            get
            {
                lock (Alerts)
                {
                    return Alerts.Count;
                }
            }
        }

        public static void Load(Application application)
        {
            app = application;
            app.PropertyChanged += OnAppPropertyChanged;
            Hook(app.MainPage);
            MessagingCenter.Subscribe<Page, AlertArguments>(Subscriber, Page.AlertSignalName, (page, args) => OnAlert(args));
            DeviceOutput.BeforeLine = Flush;
        }

        public static void Reset()
        {
            MessagingCenter.Unsubscribe<Page, AlertArguments>(Subscriber, Page.AlertSignalName);
            if (app != null)
            {
                app.PropertyChanged -= OnAppPropertyChanged;
            }
            Hook(null);
            app = null;
            Shown = shownRoot = null;
            pending = false;
            Alerts.Clear();
            DeviceOutput.BeforeLine = null;
        }

        private static void OnAppPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Application.MainPage))
            {
                Hook(app.MainPage);
                MainThread.Current.Enqueue(Update);
            }
        }

        private static void Hook(Page root)
        {
            if (hooked != null)
            {
                hooked.PushRequested -= OnPushRequested;
                hooked.Popped -= OnPopped;
                hooked.PoppedToRoot -= OnPopped;
            }
            hooked = root as NavigationPage;
            if (hooked != null)
            {
                hooked.PushRequested += OnPushRequested;
                hooked.Popped += OnPopped;
                hooked.PoppedToRoot += OnPopped;
            }
        }

        /// <summary>A push completes once the new page is shown, as the renderer's transition does.</summary>
        private static void OnPushRequested(object sender, NavigationRequestedEventArgs e)
        {
            var shown = new TaskCompletionSource<bool>();
            e.Task = shown.Task;
            MainThread.Current.Enqueue(() =>
            {
                Update();
                shown.SetResult(true);
            });
        }

        private static void OnPopped(object sender, NavigationEventArgs e) => MainThread.Current.Enqueue(Update);

        /// <summary>Shows the page the app's navigation points at, if it is not the one shown.</summary>
        public static void Update()
        {
            var root = app?.MainPage;
            var page = root;
            // The renderer shows the top of the navigation stack (it can differ from CurrentPage when a page pushed
            // another one before it got its NavigationPage).
            while (page is NavigationPage navigation && navigation.Navigation.NavigationStack.Count > 0)
            {
                page = navigation.Navigation.NavigationStack.Last();
            }
            if (page == Shown)
            {
                return;
            }
            var oldRoot = shownRoot;
            var old = Shown;
            shownRoot = root;
            Shown = page;
            (root != oldRoot ? oldRoot : old)?.SendDisappearing();
            pending = true;
            for (Element element = page; element is Page shown; element = element.Parent)
            {
                ((IVisualElementController)shown).IsPlatformEnabled = true;
            }
            if (root != oldRoot)
            {
                root?.SendAppearing();
            }
            page?.SendAppearing();
            // The renderer lays the page out to the screen after it has appeared (OnAppearing still sees Width -1).
            MainThread.Current.Enqueue(() => page?.Layout(new Rectangle(Point.Zero, Device.Info.ScaledScreenSize)));
        }

        /// <summary>Prints the page that has appeared, if not yet printed.</summary>
        public static void Flush()
        {
            if (pending)
            {
                pending = false;
                Print(Shown);
            }
        }

        private static void OnAlert(AlertArguments args)
        {
            lock (Alerts)
            {
                Alerts.Add(args);
            }
            var buttons = args.Accept == null ? args.Cancel : args.Accept + "/" + args.Cancel;
            DeviceOutput.WriteLine("ALERT " + Phone.OneLine(args.Title + ": " + args.Message) + " [" + buttons + "]");
        }

        /// <summary>Answers the alert on top: accept (ok/yes) or cancel (no). False when none is open.</summary>
        public static bool Answer(bool accept)
        {
            AlertArguments alert;
            lock (Alerts)
            {
                if (Alerts.Count == 0)
                {
                    return false;
                }
                alert = Alerts[Alerts.Count - 1];
                Alerts.RemoveAt(Alerts.Count - 1);
            }
            alert.SetResult(accept && alert.Accept != null);
            return true;
        }

        public static void Print(Page page)
        {
            if (page == null)
            {
                return;
            }
            DeviceOutput.Write("== " + page.GetType().Name + " \"" + Phone.OneLine(page.Title) + "\"");
            foreach (var item in page.ToolbarItems)
            {
                DeviceOutput.Write("Toolbar: " + Phone.OneLine(item.Text ?? File(item.IconImageSource)) + Disabled(item.IsEnabled));
            }
            foreach (var view in Views(page))
            {
                var line = Describe(view);
                if (line != null)
                {
                    DeviceOutput.Write(line);
                }
                var cells = view is ListView list ? Cells(list) : null;
                for (var i = 0; i < cells?.Count; i++)
                {
                    // A row shows its labels' texts and its images' file names.
                    var texts = Views((cells[i] as ViewCell)?.View).Select(v => v is Label label ? Phone.OneLine(label.Text)
                        : v is Image image && image.Source != null ? File(image.Source) : "");
                    DeviceOutput.Write("Row " + i + ": " + string.Join(" | ", texts.Where(t => t != "")));
                }
            }
        }

        /// <summary>The visible elements from this one down, in tree order (a ListView's rows are not among them).</summary>
        public static IEnumerable<Element> Views(Element element)
        {
            if (element == null || (element is VisualElement visual && !visual.IsVisible))
            {
                yield break;
            }
            yield return element;
            foreach (var view in ((IElementController)element).LogicalChildren.SelectMany(Views))
            {
                yield return view;
            }
        }

        /// <summary>A ListView's rows, realized from its ItemTemplate with the items as their BindingContext.</summary>
        public static ITemplatedItemsList<Cell> Cells(ListView list) => ((ITemplatedItemsView<Cell>)list).TemplatedItems;

        private static string Describe(Element element)
        {
            switch (element)
            {
                case Label label:
                    return string.IsNullOrEmpty(label.Text) ? null : "Label: " + Phone.OneLine(label.Text);
                case InputView input:
                    var text = string.IsNullOrEmpty(input.Text) ? "[" + input.Placeholder + "]" : input.Text;
                    return "Entry: " + Phone.OneLine(text) + Disabled(input.IsEnabled);
                case Button button:
                    return "Button: " + Phone.OneLine(string.IsNullOrEmpty(button.Text) ? File(button.ImageSource) : button.Text) + Disabled(button.IsEnabled);
                case Picker picker:
                    var selected = picker.SelectedIndex >= 0 && picker.SelectedIndex < picker.Items.Count ? picker.Items[picker.SelectedIndex] : "[" + picker.Title + "]";
                    return "Picker: " + Phone.OneLine(selected + " {" + string.Join(" | ", picker.Items) + "}") + Disabled(picker.IsEnabled);
                case Image image:
                    return image.Source == null ? null : "Image: " + File(image.Source);
                case ActivityIndicator indicator:
                    return indicator.IsRunning ? "ActivityIndicator: running" : null;
                default:
                    return null;
            }
        }

        private static string File(ImageSource source) => (source as FileImageSource)?.File ?? source?.ToString() ?? "";

        private static string Disabled(bool enabled) => enabled ? "" : " (disabled)";
    }
}
