using LinkOS.Plugin.Abstractions;

namespace ParkByAgent
{
	/// <summary>
	/// Finds Zebra printers; found printers are reported through the handler.
	/// </summary>
	public interface IPrinterDiscovery
	{
		void CancelDiscovery();

		void FindBluetoothPrinters(IDiscoveryHandler handler);
	}
}
