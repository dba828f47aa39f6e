// Stand-in for Xamarin.Forms' Android platform (Forms.Init and the activity's UI thread): the one
// UI thread with its message loop, the platform services Xamarin.Forms asks for, the device info,
// the system resources, the platform's modal navigation and the HTTP stack of the device.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Flurl.Http.Configuration;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Host
{
	// The UI thread: runs posted work (BeginInvokeOnMainThread, timers, async continuations) in order.
	public sealed class UiLoop : SynchronizationContext
	{
		readonly BlockingCollection<(SendOrPostCallback, object)> queue = new BlockingCollection<(SendOrPostCallback, object)>();
		int pending;
		public readonly Thread Thread;
		public readonly List<string> Crashes = new List<string>();

		public UiLoop()
		{
			Thread = new Thread(Run) { IsBackground = true, Name = "UI" };
			Thread.Start();
		}

		// Work queued or running.
		public int Pending => Volatile.Read(ref pending);

		// The app's async void methods (its event handlers) still running.
		public int Operations => Volatile.Read(ref operations);
		int operations;
		public override void OperationStarted() => Interlocked.Increment(ref operations);
		public override void OperationCompleted()
		{
			if (Interlocked.Decrement(ref operations) < 0) Interlocked.Increment(ref operations);
		}
		// The app is gone: handlers still waiting (on an alert nobody will answer) no longer count.
		public void ForgetOperations() => Volatile.Write(ref operations, 0);

		public override void Post(SendOrPostCallback d, object state)
		{
			Interlocked.Increment(ref pending);
			queue.Add((d, state));
		}

		public override void Send(SendOrPostCallback d, object state)
		{
			if (Thread.CurrentThread == Thread) { d(state); return; }
			var done = new ManualResetEventSlim();
			Exception error = null;
			Post(_ => { try { d(state); } catch (Exception e) { error = e; } finally { done.Set(); } }, null);
			done.Wait();
			if (error != null)
				System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
		}

		public T Invoke<T>(Func<T> func)
		{
			T result = default(T);
			Send(_ => result = func(), null);
			return result;
		}

		public override SynchronizationContext CreateCopy() => this;

		void Run()
		{
			SetSynchronizationContext(this);
			foreach (var (d, state) in queue.GetConsumingEnumerable())
			{
				// An exception that escapes the app's code (an async void handler) would end the
				// app on the phone; here it is kept and shown on the screen.
				try { d(state); }
				catch (Exception e) { lock (Crashes) Crashes.Add(e.GetType().Name + ": " + e.Message + "\n" + e.StackTrace); }
				finally { Interlocked.Decrement(ref pending); }
			}
		}
	}

	sealed class PlatformServices : IPlatformServices
	{
		public bool IsInvokeRequired => Thread.CurrentThread != HostApp.Ui.Thread;
		public string RuntimePlatform => Device.Android;
		public OSAppTheme RequestedTheme => OSAppTheme.Light;

		public void BeginInvokeOnMainThread(Action action) => HostApp.Ui.Post(_ => action(), null);
		public Ticker CreateTicker() => new HostTicker();
		public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
		public string GetHash(string input) => GetMD5Hash(input);
		public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
		public Color GetNamedColor(string name) => Color.Default;
		public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();
		public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();
		public void OpenUriAction(Uri uri) => HostApp.OpenedUris.Add(uri.ToString());
		public void QuitApplication() { }
		public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) =>
			new SizeRequest(new Size(Math.Min(widthConstraint, 100), Math.Min(heightConstraint, 40)));

		// Android's sizes in scaled pixels.
		public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
		{
			switch (size)
			{
				case NamedSize.Micro: return 10;
				case NamedSize.Small: return 14;
				case NamedSize.Medium: return 17;
				case NamedSize.Large: return 22;
				case NamedSize.Body: return 16;
				case NamedSize.Caption: return 12;
				case NamedSize.Header: return 96;
				case NamedSize.Title: return 24;
				case NamedSize.Subtitle: return 16;
				default: return 14;
			}
		}

		// The callback runs on the UI thread, again after each interval while it returns true.
		public void StartTimer(TimeSpan interval, Func<bool> callback)
		{
			Timer timer = null;
			timer = new Timer(_ => HostApp.Ui.Post(__ =>
			{
				if (callback()) timer.Change(interval, Timeout.InfiniteTimeSpan);
				else timer.Dispose();
			}, null), null, interval, Timeout.InfiniteTimeSpan);
		}
	}

	sealed class HostTicker : Ticker
	{
		Timer timer;
		protected override void EnableTimer() => timer = new Timer(_ => HostApp.Ui.Post(__ => SendSignals(16), null), null, 16, 16);
		protected override void DisableTimer() { timer?.Dispose(); timer = null; }
	}

	// A phone screen: 1080x1920 pixels at 3 pixels per unit.
	sealed class HostDeviceInfo : DeviceInfo
	{
		public override Size PixelScreenSize => new Size(1080, 1920);
		public override Size ScaledScreenSize => new Size(360, 640);
		public override double ScalingFactor => 3;
	}

	sealed class SystemResources : ISystemResourcesProvider
	{
		public IResourceDictionary GetSystemResources() => new ResourceDictionary();
	}

	// The platform's modal stack (Application.NavigationProxy.Inner). Like Android, it pushes no
	// page outside a NavigationPage.
	sealed class HostNavigation : INavigation
	{
		public readonly List<Page> Modals = new List<Page>();
		public IReadOnlyList<Page> ModalStack => Modals.ToArray();
		public IReadOnlyList<Page> NavigationStack => new Page[0];

		public Task PushModalAsync(Page page) => PushModalAsync(page, true);
		public Task PushModalAsync(Page page, bool animated) { Modals.Add(page); return Task.CompletedTask; }
		public Task<Page> PopModalAsync() => PopModalAsync(true);
		public Task<Page> PopModalAsync(bool animated)
		{
			if (Modals.Count == 0) return Task.FromResult<Page>(null);
			var page = Modals[Modals.Count - 1];
			Modals.RemoveAt(Modals.Count - 1);
			return Task.FromResult(page);
		}

		static InvalidOperationException NoNavigationPage() => new InvalidOperationException("PushAsync is not supported globally on Android, please use a NavigationPage.");
		public Task PushAsync(Page page) => throw NoNavigationPage();
		public Task PushAsync(Page page, bool animated) => throw NoNavigationPage();
		public Task<Page> PopAsync() => throw NoNavigationPage();
		public Task<Page> PopAsync(bool animated) => throw NoNavigationPage();
		public Task PopToRootAsync() => throw NoNavigationPage();
		public Task PopToRootAsync(bool animated) => throw NoNavigationPage();
		public void InsertPageBefore(Page page, Page before) => throw NoNavigationPage();
		public void RemovePage(Page page) => throw NoNavigationPage();
	}

	// The device's HTTP stack for Flurl: counts the requests in flight, so the host knows when the
	// app has settled. This device reaches only this machine: a request elsewhere fails as with
	// no network.
	sealed class CountingHttpClientFactory : DefaultHttpClientFactory
	{
		public static int InFlight;

		public override HttpMessageHandler CreateMessageHandler() => new CountingHandler(base.CreateMessageHandler());

		sealed class CountingHandler : DelegatingHandler
		{
			public CountingHandler(HttpMessageHandler inner) : base(inner) { }

			protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
			{
				Interlocked.Increment(ref InFlight);
				try
				{
					// As on a phone, no reply comes back while the app's code that sent the request
					// still runs: the request goes out after the UI work in hand.
					await Task.Yield();
					if (!IsLocal(request.RequestUri.Host))
						throw new HttpRequestException("No network: " + request.RequestUri.Host + " is not reachable from this device.");
					return await base.SendAsync(request, cancellationToken);
				}
				finally { Interlocked.Decrement(ref InFlight); }
			}

			static bool IsLocal(string host) =>
				host == "localhost" || (IPAddress.TryParse(host.Trim('[', ']'), out var ip) && IPAddress.IsLoopback(ip));
		}
	}
}
