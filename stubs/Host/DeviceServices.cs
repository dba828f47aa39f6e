// Stand-in for the Android head's DependencyService implementations (src/Droid) and the XLabs
// device it registers: files in the device folder (env DEVICE_DIR), the culture, the print
// service (writes the HTML it is given to the device folder) and Zebra printer discovery.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LinkOS.Plugin;
using LinkOS.Plugin.Abstractions;
using ParkByAgent;
using SkiaSharp;
using XLabs.Platform.Device;

namespace Host
{
	static class DeviceFolder
	{
		public static string Path
		{
			get
			{
				var dir = Environment.GetEnvironmentVariable("DEVICE_DIR");
				Directory.CreateDirectory(dir);
				return dir;
			}
		}

		public static string File(string fileName) => System.IO.Path.Combine(Path, fileName);
	}

	public sealed class InfoService : IInfoService
	{
		public bool FileExists(string fileName) => File.Exists(DeviceFolder.File(fileName));

		public Task SaveFileAsync(string fileName, string content)
		{
			File.WriteAllText(DeviceFolder.File(fileName), content);
			return Task.CompletedTask;
		}

		public string GetURLfromFile(string fileName) => File.ReadAllText(DeviceFolder.File(fileName));

		// As in src/Droid/Properties/AndroidManifest.xml.
		public string PackageName => "parkbyagent.droid";
		public string AppVersionName => "1.0";

		// Header and footer logos alike: the image drawn onto white, as PNG.
		public byte[] RemoveBitmapTransparency(byte[] data, bool isHeaderLogo)
		{
			using (var bitmap = SKBitmap.Decode(data))
			using (var opaque = new SKBitmap(bitmap.Width, bitmap.Height))
			using (var canvas = new SKCanvas(opaque))
			{
				canvas.Clear(SKColors.White);
				canvas.DrawBitmap(bitmap, 0, 0);
				canvas.Flush();
				using (var png = opaque.Encode(SKEncodedImageFormat.Png, 100))
					return png.ToArray();
			}
		}
	}

	public sealed class Localize : ILocalize
	{
		public void SetLocale(CultureInfo ci)
		{
			CultureInfo.CurrentCulture = ci;
			CultureInfo.CurrentUICulture = ci;
		}
	}

	// The print service: each receipt becomes Receipt-N.html in the device folder.
	public sealed class NetworkPrinter : INetworkPrinter
	{
		public void printHTML(string content)
		{
			int n = Directory.GetFiles(DeviceFolder.Path, "Receipt-*.html").Length + 1;
			File.WriteAllText(DeviceFolder.File("Receipt-" + n + ".html"), content);
		}
	}

	// As src/Droid/PrinterDiscoveryImplementation.cs; the stand-in's discovery ends by itself.
	public sealed class PrinterDiscovery : IPrinterDiscovery
	{
		public void CancelDiscovery() { }

		public void FindBluetoothPrinters(IDiscoveryHandler handler) => BluetoothDiscoverer.Current.FindPrinters(null, handler);
	}

	// The device id (Android's ANDROID_ID): made once, kept in the device folder.
	public sealed class HostDevice : IDevice
	{
		public string Id
		{
			get
			{
				var file = DeviceFolder.File("android_id");
				if (!File.Exists(file))
					File.WriteAllText(file, Guid.NewGuid().ToString("N").Substring(0, 16));
				return File.ReadAllText(file).Trim();
			}
		}
	}
}
