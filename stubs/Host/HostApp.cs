// Stand-in for the Android device running the app: it starts the App as the Android head does
// (platform services, DependencyService implementations, XLabs device, new App(), OnStart), is
// its screen (the page on top with its named elements, alerts, the loading indicator) and its
// touch input (typed commands on elements by name). Program.cs and the tests drive it alike.
using System;
using System.Collections.Generic;
using Stopwatch = System.Diagnostics.Stopwatch;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Acr.UserDialogs;
using Flurl.Http;
using ParkByAgent;
using ParkByAgent.Common;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using XLabs.Ioc;
using XLabs.Platform.Device;
using ZXing.Net.Mobile.Forms;

namespace Host
{
	// A command that cannot be carried out on the screen as it is.
	public class HostError : Exception
	{
		public HostError(string message) : base(message) { }
	}

	public static class HostApp
	{
		sealed class Alert
		{
			public string Text;
			public List<string> Buttons;
			public Action<string> Answer;
			public Action Cancel;
		}

		static readonly object subscriber = new object();
		static readonly HostNavigation nav = new HostNavigation();
		static readonly List<Alert> alerts = new List<Alert>();
		static readonly HashSet<Page> shown = new HashSet<Page>();
		// Each picker seen on screen (Picker, DatePicker, CustomTimePickerAndroid), and whether its
		// dialog is open.
		static readonly Dictionary<VisualElement, bool> dialogs = new Dictionary<VisualElement, bool>();
		static Page mainPage;

		public static UiLoop Ui { get; private set; }
		public static readonly List<string> OpenedUris = new List<string>();
		public static TimeSpan SettleTimeout = TimeSpan.FromSeconds(60);

		// Sets up the platform once, then creates the App and starts it. DEVICE_DIR defaults to ./device.
		public static void Start()
		{
			if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DEVICE_DIR")))
				Environment.SetEnvironmentVariable("DEVICE_DIR", Path.GetFullPath("device"));
			Directory.CreateDirectory(Environment.GetEnvironmentVariable("DEVICE_DIR"));
			if (Ui == null)
			{
				Ui = new UiLoop();
				Ui.Send(_ => InitPlatform(), null);
			}
			Ui.Send(_ =>
			{
				var app = new App();
				app.NavigationProxy.Inner = nav;
				mainPage = app.MainPage;
				app.SendStart();
			}, null);
			Settle();
		}

		// Ends the app: its pages, popups, dialogs and alerts are gone.
		public static void Quit()
		{
			if (Ui == null)
				return;
			Ui.Send(_ =>
			{
				PopupNavigation.PopAllAsync();
				UserDialogs.Instance.HideLoading();
				alerts.Clear();
				nav.Modals.Clear();
				shown.Clear();
				dialogs.Clear();
				OpenedUris.Clear();
				lock (Ui.Crashes) Ui.Crashes.Clear();
				Ui.ForgetOperations();
				Application.Current = null;
			}, null);
		}

		// Quits the app and empties the device folder.
		public static void Reset()
		{
			Quit();
			var dir = Environment.GetEnvironmentVariable("DEVICE_DIR");
			if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
			{
				foreach (var file in Directory.GetFiles(dir)) File.Delete(file);
				foreach (var sub in Directory.GetDirectories(dir)) Directory.Delete(sub, true);
			}
		}

		// Runs one command on the UI thread, waits until the app settles, and returns the screen.
		public static string Do(string command)
		{
			string result = Ui.Invoke(() =>
			{
				try { return Execute(command.Trim()); }
				catch (HostError e) { return "error: " + e.Message; }
				catch (Exception e) { lock (Ui.Crashes) Ui.Crashes.Add(e.GetType().Name + ": " + e.Message + "\n" + e.StackTrace); return null; }
			});
			bool settled = Settle();
			return (result == null ? "" : result + "\n") + (settled ? "" : "(the app has not settled)\n") + Screen();
		}

		public static string Screen() => Ui.Invoke(Render);

		// Waits until the UI queue is empty, no HTTP request or reachability check is in flight and
		// no loading indicator shows, for a while (longer while an event handler of the app still
		// runs and no alert waits for an answer).
		public static bool Settle()
		{
			var watch = Stopwatch.StartNew();
			long quietSince = -1;
			while (watch.Elapsed < SettleTimeout)
			{
				Ui.Send(_ => Refresh(), null);
				if (Ui.Pending == 0 && Volatile.Read(ref CountingHttpClientFactory.InFlight) == 0 && Volatile.Read(ref Plugin.Connectivity.CrossConnectivity.Checking) == 0 && !((UserDialogsImpl)UserDialogs.Instance).IsLoading)
				{
					if (quietSince < 0) quietSince = watch.ElapsedMilliseconds;
					else if (watch.ElapsedMilliseconds - quietSince >= (Ui.Operations > 0 && Ui.Invoke(() => alerts.Count) == 0 ? 1000 : 150)) return true;
				}
				else
					quietSince = -1;
				Thread.Sleep(10);
			}
			return false;
		}

		static void InitPlatform()
		{
			Device.PlatformServices = new PlatformServices();
			Device.Info = new HostDeviceInfo();
			// The idiom is always Phone here, whereas Xamarin.Forms on Android reports Tablet on a
			// large screen, so idiom-dependent layouts are only ever seen in their phone form.
			Device.SetIdiom(TargetIdiom.Phone);
			DependencyService.Register<ISystemResourcesProvider, SystemResources>();
			DependencyService.Register<IInfoService, InfoService>();
			DependencyService.Register<ILocalize, Localize>();
			DependencyService.Register<INetworkPrinter, NetworkPrinter>();
			DependencyService.Register<IPrinterDiscovery, PrinterDiscovery>();
			Resolver.SetResolver(new SimpleContainer().Register<IDevice>(r => new HostDevice()).GetResolver());
			FlurlHttp.Configure(s => s.HttpClientFactory = new CountingHttpClientFactory());
			// The platform's dialog for Page.DisplayAlert.
			MessagingCenter.Subscribe<Page, AlertArguments>(subscriber, Page.AlertSignalName, (page, a) => AddAlert(new Alert
			{
				Text = "ALERT " + Q(a.Title) + " " + Q(a.Message),
				Buttons = new[] { a.Accept, a.Cancel }.Where(b => b != null).ToList(),
				Answer = b => a.SetResult(b == a.Accept),
				Cancel = () => a.SetResult(false),
			}));
		}

		static void AddAlert(Alert alert)
		{
			if (Device.IsInvokeRequired) Ui.Post(_ => alerts.Add(alert), null);
			else alerts.Add(alert);
		}

		// What the platform does as pages come and go: Appearing/Disappearing, the pages' platform
		// (so their alerts show), and the time picker renderer's start text.
		static void Refresh()
		{
			var app = Application.Current;
			if (app == null)
				return;
			if (app.MainPage != mainPage)
			{
				nav.Modals.Clear();
				mainPage = app.MainPage;
			}
			var visible = new List<Page>();
			Chain(nav.Modals.Count > 0 ? nav.Modals.Last() : app.MainPage, visible, true);
			foreach (var popup in PopupNavigation.Instance.PopupStack)
				Chain(popup, visible, true);
			foreach (var page in shown.Where(p => !visible.Contains(p)).ToList())
			{
				shown.Remove(page);
				page.SendDisappearing();
			}
			foreach (var page in visible)
			{
				page.IsPlatformEnabled = true;
				if (shown.Add(page))
					page.SendAppearing();
				foreach (var picker in Tree(page).OfType<VisualElement>().Where(p => (p is Picker || p is DatePicker || p is CustomTimePickerAndroid) && !dialogs.ContainsKey(p)).ToList())
				{
					dialogs[picker] = false;
					if (picker is CustomTimePickerAndroid time)
					{
						// The renderer starts at the minimum duration and opens its dialog on any TextColor change.
						time.Text = TimeSpan.FromMinutes(time.MinimumDurationMinutes).ToString("hh\\:mm", CultureInfo.InvariantCulture);
						time.PropertyChanged += (s, e) => { if (e.PropertyName == Label.TextColorProperty.PropertyName) dialogs[time] = true; };
					}
					else
					{
						// Focus() opens the picker's dialog, Unfocus() closes it.
						picker.FocusChangeRequested += (s, e) =>
						{
							dialogs[picker] = e.Focus;
							Focus(picker, e.Focus);
							e.Result = true;
						};
					}
				}
			}
		}

		// The pages shown from page down: a flyout's menu (all of them, or the one presented) and
		// detail, a navigation page's current page.
		static void Chain(Page page, List<Page> list, bool withFlyouts)
		{
			while (page != null)
			{
				list.Add(page);
				if (page is FlyoutPage flyout)
				{
					if (withFlyouts) list.Add(flyout.Flyout);
					page = !withFlyouts && flyout.IsPresented ? flyout.Flyout : flyout.Detail;
				}
				else if (page is NavigationPage navigation) page = navigation.CurrentPage;
				else if (page is MultiPage<Page> multi) page = multi.CurrentPage;
				else page = null;
			}
		}

		static List<Page> TopChain()
		{
			var popups = PopupNavigation.Instance.PopupStack;
			var list = new List<Page>();
			Chain(popups.Count > 0 ? popups.Last() : nav.Modals.Count > 0 ? nav.Modals.Last() : Application.Current?.MainPage, list, false);
			return list;
		}

		static Page TopPage() => TopChain().LastOrDefault();

		static IEnumerable<Element> Tree(Element element)
		{
			yield return element;
			foreach (var child in ((IElementController)element).LogicalChildren.ToList())
				foreach (var e in Tree(child))
					yield return e;
		}

		// The elements shown, with the cells of list views.
		static IEnumerable<Element> ShownTree(Element element)
		{
			if (element is VisualElement v && !v.IsVisible)
				yield break;
			yield return element;
			var children = ((IElementController)element).LogicalChildren.ToList();
			if (element is ListView list)
				children.AddRange(Rows(list).Select(r => (Element)r.Cell).Where(c => !children.Contains(c)));
			if (element is ViewCell cell && cell.View != null && !children.Contains(cell.View))
				children.Add(cell.View);
			foreach (var child in children)
				foreach (var e in ShownTree(child))
					yield return e;
		}

		// x:Name fields (and the fields of pages built in code): element -> name.
		static Dictionary<Element, string> Names(Page page)
		{
			var names = new Dictionary<Element, string>();
			for (var type = page.GetType(); type != null && type.Assembly != typeof(Page).Assembly; type = type.BaseType)
				foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					if (!field.Name.Contains('<') && field.GetValue(page) is Element e && !(e is Page) && !names.ContainsKey(e))
						names[e] = field.Name;
			return names;
		}

		static Element Find(string name)
		{
			var page = TopPage();
			var found = Names(page).FirstOrDefault(kv => kv.Value == name).Key;
			if (found == null)
				throw new HostError("no element named " + name + " on " + page.GetType().Name);
			return found;
		}

		static T Find<T>(string name) where T : class
		{
			return Find(name) as T ?? throw new HostError(name + " is not a " + typeof(T).Name);
		}

		static bool IsShown(Element e)
		{
			for (; e != null; e = e.Parent)
				if (e is VisualElement v && !v.IsVisible) return false;
			return true;
		}

		static bool InCell(Element e)
		{
			for (; e != null; e = e.Parent)
				if (e is Cell) return true;
			return false;
		}

		static bool IsEnabled(Element e)
		{
			for (; e != null; e = e.Parent)
				if (e is VisualElement v && !v.IsEnabled) return false;
			return true;
		}

		static VisualElement OpenDialog => dialogs.FirstOrDefault(kv => kv.Value).Key;

		// A touch on the screen finds no dialog over it.
		static void CheckNoDialog()
		{
			if (alerts.Count > 0) throw new HostError("an alert is open: answer it or press back");
			if (OpenDialog != null) throw new HostError("a picker dialog is open: choose in it or press back");
			if (((UserDialogsImpl)UserDialogs.Instance).IsLoading) throw new HostError("the loading indicator covers the screen");
		}

		// A touch on an element: it must be shown and enabled, with no dialog over the screen.
		static T Touch<T>(T e, string name) where T : Element
		{
			CheckNoDialog();
			if (!IsShown(e)) throw new HostError(name + " is not visible");
			if (!IsEnabled(e)) throw new HostError(name + " is disabled");
			return e;
		}

		// A picker's dialog: the one open, else opened by a touch on the picker.
		static T OpenOrTouch<T>(T picker, string name) where T : VisualElement
		{
			if (picker != OpenDialog)
			{
				Touch(picker, name);
				dialogs[picker] = true;
				Focus(picker, true);
			}
			return picker;
		}

		static void CloseDialog(VisualElement picker)
		{
			dialogs[picker] = false;
			Focus(picker, false);
		}

		static void Focus(VisualElement v, bool focused) => v.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, focused);

		static string Execute(string line)
		{
			var parts = line.Split(new[] { ' ' }, 2);
			string command = parts[0], rest = parts.Length > 1 ? parts[1] : "";
			var args = rest.Split(new[] { ' ' }, 2);
			string name = args[0], value = args.Length > 1 ? args[1] : "";
			if (Application.Current == null && command != "show" && command != "")
				throw new HostError("the app is not running");
			switch (command)
			{
				case "":
				case "show":
					return null;
				case "quit":
					Quit();
					return null;
				case "type":
				{
					var input = Touch(Find<InputView>(name), name);
					if (input.IsReadOnly) throw new HostError(name + " is read-only");
					Focus(input, true);
					// The whole value arrives in one assignment, so TextChanged fires once with
					// the final text, whereas typing on a device raises it once per keystroke.
					// Text past MaxLength is cut, as the platform's length limit would cut it.
					input.Text = input.MaxLength >= 0 && value.Length > input.MaxLength ? value.Substring(0, input.MaxLength) : value;
					Focus(input, false);
					return null;
				}
				case "tap":
					return Tap(rest);
				case "pick":
				{
					var e = Find(name);
					int index = int.Parse(value, CultureInfo.InvariantCulture);
					if (e is SegmentedControl segments)
					{
						Touch(segments, name);
						if (index < 0 || index >= segments.Children.Count) throw new HostError("no option " + index);
						segments.SelectedValue = segments.Children[index].Text;
						return null;
					}
					var picker = OpenOrTouch(e as Picker ?? throw new HostError(name + " is not a picker"), name);
					if (index < 0 || index >= picker.Items.Count) throw new HostError("no item " + index + " in " + name);
					picker.SelectedIndex = index;
					CloseDialog(picker);
					return null;
				}
				case "row":
				{
					var list = Touch(Find<ListView>(name), name);
					var rows = Rows(list);
					int index = int.Parse(value, CultureInfo.InvariantCulture);
					if (index < 0 || index >= rows.Count) throw new HostError("no row " + index + " in " + name);
					list.NotifyRowTapped(Math.Max(rows[index].Group, 0), rows[index].Index, rows[index].Cell);
					return null;
				}
				case "date":
				{
					var picker = OpenOrTouch(Find<DatePicker>(name), name);
					picker.Date = DateTime.ParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture);
					CloseDialog(picker);
					return null;
				}
				case "check":
				{
					var e = Touch(Find(name), name);
					if (e is ListView list)
					{
						// A switch or check box in a list row: check LIST INDEX true.
						var rows = Rows(list);
						var rowArgs = value.Split(new[] { ' ' }, 2);
						int index = int.Parse(rowArgs[0], CultureInfo.InvariantCulture);
						if (index < 0 || index >= rows.Count) throw new HostError("no row " + index + " in " + name);
						e = Touch(ShownTree(rows[index].Cell).FirstOrDefault(c => c is Switch || c is XLabs.Forms.Controls.CheckBox || c is CheckBox) ?? throw new HostError("no switch or check box in row " + index + " of " + name), name);
						value = rowArgs.Length > 1 ? rowArgs[1] : "";
					}
					bool on = bool.Parse(value);
					if (e is Switch toggle) toggle.IsToggled = on;
					else if (e is XLabs.Forms.Controls.CheckBox box) box.Checked = on;
					else if (e is CheckBox check) check.IsChecked = on;
					else throw new HostError(name + " is not a switch or check box");
					return null;
				}
				case "time":
				{
					// The time dialog of the renderer (src/Droid/CustomTimePickerRenderer.cs).
					var picker = Find<CustomTimePickerAndroid>(name);
					if (picker != OpenDialog) throw new HostError("the time dialog of " + name + " is not open");
					var time = TimeSpan.ParseExact(value, "hh\\:mm", CultureInfo.InvariantCulture);
					if (time.Minutes % Math.Max(picker.MinuteInterval, 1) != 0) throw new HostError("the dialog's minutes step by " + picker.MinuteInterval);
					dialogs[picker] = false;
					Focus(picker, true);
					picker.Text = time.Hours.ToString("00") + ":" + time.Minutes.ToString("00");
					Focus(picker, false);
					return null;
				}
				case "scan":
				{
					var scanner = Touch(Find<ZXingScannerView>(name), name);
					// The given text is reported as a QR code result without any camera or
					// decoding, so the app always sees the QR_CODE format, whatever kind of code
					// it expects.
					return scanner.RaiseScanResult(new ZXing.Result(value, null, null, ZXing.BarcodeFormat.QR_CODE)) ? null : name + " is not scanning";
				}
				case "web":
				{
					var web = Find<WebView>(name);
					var source = new UrlWebViewSource { Url = value };
					var navigating = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, source, value);
					// No page is loaded: unless the app cancels in Navigating, Navigated follows
					// at once and always reports Success. Load or network failures of a real
					// WebView never reach the app here.
					web.SendNavigating(navigating);
					if (!navigating.Cancel)
						web.SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, source, value, WebNavigationResult.Success));
					return null;
				}
				case "answer":
				{
					var alert = alerts.LastOrDefault() ?? throw new HostError("no alert is open");
					if (!alert.Buttons.Contains(rest)) throw new HostError("the alert has no button " + rest);
					alerts.Remove(alert);
					alert.Answer(rest);
					return null;
				}
				case "back":
					return Back();
				case "menu":
				{
					// The navigation bar's menu button of a flyout page.
					CheckNoDialog();
					var flyout = TopChain().OfType<FlyoutPage>().LastOrDefault() ?? throw new HostError("no menu on this page");
					flyout.IsPresented = !flyout.IsPresented;
					return null;
				}
				default:
					throw new HostError("unknown command " + command + " (type, tap, pick, row, date, check, time, scan, web, answer, back, menu, show, quit)");
			}
		}

		// A tap on the element of that name, else on the shown text (a label's or button's, a
		// toolbar item's): the button, the nearest tap gesture, or the list row under it.
		static string Tap(string target)
		{
			var page = TopPage();
			var names = Names(page);
			var element = names.FirstOrDefault(kv => kv.Value == target).Key;
			if (element == null)
			{
				var item = page.ToolbarItems.FirstOrDefault(t => t.Text == target);
				if (item != null)
				{
					CheckNoDialog();
					((IMenuItemController)item).Activate();
					return null;
				}
				element = ShownTree(page).FirstOrDefault(e => Text(e) == target) ?? throw new HostError("no element named or showing " + target + " on " + page.GetType().Name);
			}
			Touch(element, target);
			for (var e = element; e != null && !(e is Page); e = e.Parent)
			{
				if (e is Button button) { button.SendClicked(); return null; }
				if (e is ImageButton imageButton) { imageButton.SendClicked(); return null; }
				if (e is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any())
				{
					// Every tap recognizer on the view fires once, whatever its
					// NumberOfTapsRequired, whereas the Android renderer raises only those that
					// ask for a single tap.
					foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
						tap.SendTapped(view);
					return null;
				}
				if (e is Cell cell && cell.Parent is ListView list)
				{
					var row = Rows(list).FirstOrDefault(r => r.Cell == cell);
					if (row.Cell != null) list.NotifyRowTapped(Math.Max(row.Group, 0), row.Index, cell);
					return null;
				}
			}
			throw new HostError("nothing reacts to a tap on " + target);
		}

		// Hardware back: an alert or dialog, else the top popup, the open menu, the top modal page,
		// the navigation page; on the first page the app goes to the background.
		static string Back()
		{
			if (alerts.Count > 0)
			{
				var alert = alerts.Last();
				alerts.Remove(alert);
				alert.Cancel();
				return null;
			}
			var dialog = OpenDialog;
			if (dialog != null)
			{
				dialogs[dialog] = false;
				Focus(dialog, false);
				return null;
			}
			if (((UserDialogsImpl)UserDialogs.Instance).IsLoading)
				return null;
			var popups = PopupNavigation.Instance.PopupStack;
			if (popups.Count > 0)
			{
				if (!popups.Last().SendBackButtonPressed())
					PopupNavigation.PopAsync();
				return null;
			}
			var app = Application.Current;
			var root = nav.Modals.Count > 0 ? nav.Modals.Last() : app.MainPage;
			var chain = new List<Page>();
			Chain(root, chain, false);
			var presented = chain.OfType<FlyoutPage>().FirstOrDefault(f => f.IsPresented);
			if (presented != null)
			{
				presented.IsPresented = false;
				return null;
			}
			if (root.SendBackButtonPressed())
				return null;
			if (nav.Modals.Count > 0)
			{
				app.NavigationProxy.PopModalAsync();
				return null;
			}
			// Unlike Xamarin.Forms on Android, which calls the app's OnSleep when its activity
			// leaves the screen, nothing is sent to the app here: it keeps running with its pages
			// as they were.
			return "the app went to the background";
		}

		struct Row
		{
			public Cell Cell;
			public int Group, Index;
		}

		// The rows of a list, numbered across its groups.
		static List<Row> Rows(ListView list)
		{
			var rows = new List<Row>();
			var items = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
			if (list.IsGroupingEnabled)
			{
				for (int g = 0; g < items.Count; g++)
				{
					var group = items.GetGroup(g);
					for (int i = 0; i < group.Count; i++)
						rows.Add(new Row { Cell = group[i], Group = g, Index = i });
				}
			}
			else
			{
				for (int i = 0; i < items.Count; i++)
					rows.Add(new Row { Cell = items[i], Group = -1, Index = i });
			}
			return rows;
		}

		static string Q(string s) => "\"" + s + "\"";

		static string Text(Element e)
		{
			switch (e)
			{
				case Label label: return label.FormattedText?.ToString() ?? label.Text;
				case Button button: return button.Text;
				case InputView input: return input.Text;
				case Picker picker: return picker.SelectedIndex >= 0 && picker.SelectedIndex < picker.Items.Count ? picker.Items[picker.SelectedIndex] : null;
				default: return null;
			}
		}

		static string CellText(Cell cell)
		{
			IEnumerable<string> texts;
			switch (cell)
			{
				case TextCell text: texts = new[] { text.Text, text.Detail }; break;
				case SwitchCell toggle: texts = new[] { toggle.Text, toggle.On.ToString() }; break;
				case EntryCell entry: texts = new[] { entry.Label, entry.Text }; break;
				case ViewCell view: texts = view.View == null ? new string[0] : ShownTree(view.View).Select(e => e is Switch toggle ? "Switch " + toggle.IsToggled : Text(e)); break;
				default: texts = new[] { cell.BindingContext?.ToString() }; break;
			}
			return string.Join(" | ", texts.Where(t => !string.IsNullOrEmpty(t)));
		}

		static string Value(Element e)
		{
			switch (e)
			{
				case CustomTimePickerAndroid time: return "TimePicker " + Q(time.Text);
				case Label label: return "Label " + Q(Text(label));
				case Button button: return "Button " + Q(button.Text);
				case ImageButton imageButton: return "ImageButton " + imageButton.Source;
				case InputView input:
					return input.GetType().Name + " " + Q(input.Text) + (string.IsNullOrEmpty(input.Text) && !string.IsNullOrEmpty(input.Placeholder) ? " placeholder " + Q(input.Placeholder) : "");
				case Picker picker:
					return "Picker " + picker.SelectedIndex + " " + Q(Text(picker)) + (picker.Title != null ? " title " + Q(picker.Title) : "") +
						" items [" + string.Join(" | ", picker.Items.Select((item, i) => i + ":" + item)) + "]";
				case DatePicker date: return "DatePicker " + date.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
				case TimePicker time: return "TimePicker " + time.Time.ToString("hh\\:mm", CultureInfo.InvariantCulture);
				case Switch toggle: return "Switch " + toggle.IsToggled;
				case XLabs.Forms.Controls.CheckBox box: return "CheckBox " + box.Checked + " " + Q(box.DefaultText);
				case CheckBox check: return "CheckBox " + check.IsChecked;
				case SegmentedControl segments: return "SegmentedControl " + Q(segments.SelectedValue) + " options [" + string.Join(" | ", segments.Children.Select((o, i) => i + ":" + o.Text)) + "]";
				case WebView web: return "WebView " + ((web.Source as UrlWebViewSource)?.Url ?? (web.Source is HtmlWebViewSource ? "(html)" : ""));
				case Image image: return "Image " + image.Source;
				case ZXingScannerView scanner: return "Scanner " + (scanner.IsScanning ? "scanning" : "idle");
				case ListView list: return "ListView" + (list.Header is string header ? " header " + Q(header) : "");
				default: return e.GetType().Name;
			}
		}

		static string Render()
		{
			if (Application.Current == null)
				return "(the app is not running)\n";
			var sb = new StringBuilder();
			var chain = TopChain();
			var page = chain.Last();
			string where = PopupNavigation.Instance.PopupStack.Count > 0 ? " (popup)" : nav.Modals.Count > 0 ? " (modal)" : "";
			sb.AppendLine("PAGE " + string.Join(" > ", chain.Select(p => p.GetType().Name)) + where + " title " + Q(page.Title));
			if (page.ToolbarItems.Count > 0)
				sb.AppendLine("  TOOLBAR " + string.Join(" ", page.ToolbarItems.Select(t => "[" + t.Text + "]")));
			var names = Names(page);
			foreach (var e in Tree(page))
			{
				if (!names.TryGetValue(e, out var name))
				{
					// Texts shown without a name (bound or fixed), outside list rows.
					if ((e is Label || e is Button) && !string.IsNullOrEmpty(Text(e)) && IsShown(e) && !InCell(e))
						sb.AppendLine("  - " + Q(Text(e)));
					continue;
				}
				sb.AppendLine("  " + name + ": " + Value(e) + (IsShown(e) ? "" : " (hidden)") + (IsEnabled(e) ? "" : " (disabled)"));
				if (e is ListView list)
				{
					int n = 0, group = -1;
					foreach (var row in Rows(list))
					{
						if (row.Group != group)
						{
							group = row.Group;
							var header = ((ITemplatedItemsView<Cell>)list).TemplatedItems.GetGroup(group).HeaderContent;
							sb.AppendLine("    -- " + (header != null ? CellText(header) : ""));
						}
						sb.AppendLine("    [" + n++ + "] " + CellText(row.Cell));
					}
				}
			}
			if (OpenDialog != null)
				sb.AppendLine("DIALOG " + (names.TryGetValue(OpenDialog, out var name) ? name : "") + ": " + Value(OpenDialog));
			var loading = (UserDialogsImpl)UserDialogs.Instance;
			if (loading.IsLoading)
				sb.AppendLine("LOADING " + Q(loading.LoadingTitle));
			foreach (var alert in alerts)
				sb.AppendLine(alert.Text + " " + string.Join(" ", alert.Buttons.Select(b => "[" + b + "]")));
			foreach (var uri in OpenedUris)
				sb.AppendLine("OPENED " + uri);
			lock (Ui.Crashes)
				foreach (var crash in Ui.Crashes)
					sb.AppendLine("CRASH " + string.Join("\n  ", crash.Split('\n').Take(3)));
			return sb.ToString();
		}
	}
}
