// Stand-in for the LinkOS.Plugin package (Zebra's Link-OS SDK): connections to a printer. A
// connection to `BT:address` of a printer in range (env LINKOS_BLUETOOTH_PRINTERS) is that printer:
// every byte written is appended to printer-<address>.prn in the device folder (env DEVICE_DIR,
// default the current directory), and it answers the host status query ~HS and SGD
// `! U1 getvar "..."` reads (`! U1 setvar "device.languages" "..."` switches its language).
// Any other address fails to open.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using LinkOS.Plugin.Abstractions;

namespace LinkOS.Plugin
{
	public class ConnectionBuilder : IConnectionBuilder
	{
		public static IConnectionBuilder Current { get; } = new ConnectionBuilder();

		public IConnection Build(string connectionString)
		{
			return new PrinterConnection(connectionString);
		}
	}

	class PrinterConnection : IConnection
	{
		// The language each printer runs, kept while this device runs.
		static readonly Dictionary<string, string> languages = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		static readonly Regex getvar = new Regex("! U1 getvar \"([^\"]*)\"");
		static readonly Regex setLanguage = new Regex("! U1 setvar \"device.languages\" \"([^\"]*)\"");

		readonly string connectionString;
		string address;

		public PrinterConnection(string connectionString)
		{
			this.connectionString = connectionString ?? "";
		}

		public bool IsConnected { get; private set; }

		public void Open()
		{
			var candidate = connectionString.StartsWith("BT:", StringComparison.OrdinalIgnoreCase) ? connectionString.Substring(3) : null;
			if (candidate == null || !BluetoothDiscoverer.PrintersInRange().ContainsKey(candidate))
				throw new IOException("Could not connect to device: " + connectionString);
			address = candidate;
			IsConnected = true;
		}

		public void Close()
		{
			IsConnected = false;
		}

		public void Write(byte[] data)
		{
			Send(data);
		}

		public byte[] SendAndWaitForResponse(byte[] dataToSend, int initialResponseTimeout, int responseCompletionTimeout, string terminator)
		{
			return Send(dataToSend);
		}

		byte[] Send(byte[] data)
		{
			if (!IsConnected)
				throw new IOException("The connection is not open");

			var dir = Environment.GetEnvironmentVariable("DEVICE_DIR");
			var file = Path.Combine(string.IsNullOrEmpty(dir) ? Directory.GetCurrentDirectory() : dir, "printer-" + address + ".prn");
			lock (languages)
			{
				using (var stream = new FileStream(file, FileMode.Append))
					stream.Write(data, 0, data.Length);

				var text = Encoding.UTF8.GetString(data);
				foreach (Match m in setLanguage.Matches(text))
					languages[address] = m.Groups[1].Value;

				var response = new StringBuilder();
				foreach (Match m in getvar.Matches(text))
					response.Append('"').Append(Variable(m.Groups[1].Value)).Append('"');
				// ~HS: paper out, pause and head open flags are all clear, nothing is buffered.
				if (text.Contains("~HS"))
					response.Append("\u0002030,0,0,1245,000,0,0,0,000,0,0,0\u0003\r\n")
						.Append("\u0002001,0,0,0,1,2,6,0,00000000,1,000\u0003\r\n")
						.Append("\u00021234,0\u0003\r\n");
				return Encoding.UTF8.GetBytes(response.ToString());
			}
		}

		string Variable(string name)
		{
			if (name == "device.languages")
				return languages.TryGetValue(address, out var language) ? language : "zpl";
			return "?";
		}
	}
}
