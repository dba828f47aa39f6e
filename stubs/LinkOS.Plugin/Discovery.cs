// Stand-in for the LinkOS.Plugin package (Zebra's Link-OS SDK): printer discovery. The Bluetooth
// printers in range are those in env LINKOS_BLUETOOTH_PRINTERS (`address=name;...`).
using System;
using System.Collections.Generic;
using System.Linq;
using LinkOS.Plugin.Abstractions;

namespace LinkOS.Plugin
{
	public class BluetoothDiscoverer : IBluetoothDiscoverer
	{
		public static IBluetoothDiscoverer Current { get; } = new BluetoothDiscoverer();

		// The printers in range: address -> friendly name.
		internal static Dictionary<string, string> PrintersInRange()
		{
			return (Environment.GetEnvironmentVariable("LINKOS_BLUETOOTH_PRINTERS") ?? "")
				.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
				.Select(e => e.Split(new[] { '=' }, 2))
				.Where(e => e[0].Trim().Length > 0)
				.GroupBy(e => e[0].Trim(), StringComparer.OrdinalIgnoreCase)
				.ToDictionary(g => g.Key, g => g.First().Length > 1 ? g.First()[1].Trim() : "", StringComparer.OrdinalIgnoreCase);
		}

		/// <summary>
		/// This stub ignores the context and calls the handler synchronously, before FindPrinters
		/// returns, with printers read from the environment; the SDK instead scans over Bluetooth
		/// and calls back later.
		/// </summary>
		public void FindPrinters(object context, IDiscoveryHandler handler)
		{
			try
			{
				foreach (var printer in PrintersInRange())
					handler.FoundPrinter(new DiscoveredPrinterBluetooth(printer.Key, printer.Value));
			}
			catch (Exception e)
			{
				handler.DiscoveryError(e.Message);
				return;
			}
			handler.DiscoveryFinished();
		}
	}

	class DiscoveredPrinterBluetooth : IDiscoveredPrinterBluetooth
	{
		public DiscoveredPrinterBluetooth(string address, string friendlyName)
		{
			Address = address;
			FriendlyName = friendlyName;
		}

		public string Address { get; }
		public string FriendlyName { get; }

		// The same printer found twice is equal.
		public override bool Equals(object obj)
		{
			return obj is IDiscoveredPrinter other && string.Equals(Address, other.Address, StringComparison.OrdinalIgnoreCase);
		}

		public override int GetHashCode()
		{
			return StringComparer.OrdinalIgnoreCase.GetHashCode(Address);
		}

		public override string ToString()
		{
			return FriendlyName.Length > 0 ? FriendlyName : Address;
		}
	}
}
