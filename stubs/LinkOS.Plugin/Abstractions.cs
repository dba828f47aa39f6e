// Stand-in for the LinkOS.Plugin package (Zebra's Link-OS SDK), LinkOS.Plugin.Abstractions: the
// interfaces of printer connections, printers, their status and printer discovery.
namespace LinkOS.Plugin.Abstractions
{
	public interface IConnection
	{
		bool IsConnected { get; }
		void Open();
		void Close();
		void Write(byte[] data);
		byte[] SendAndWaitForResponse(byte[] dataToSend, int initialResponseTimeout, int responseCompletionTimeout, string terminator);
	}

	public interface IConnectionBuilder
	{
		IConnection Build(string connectionString);
	}

	public interface IZebraPrinter
	{
		IPrinterStatus GetCurrentStatus();
	}

	public interface IZebraPrinterFactory
	{
		IZebraPrinter GetInstance(IConnection connection);
	}

	public interface IPrinterStatus
	{
		bool IsReadyToPrint { get; }
		bool IsHeadOpen { get; }
		bool IsPaperOut { get; }
		bool IsPaused { get; }
		// The state in words: "Ready", or what keeps the printer from printing.
		string Status { get; }
	}

	public interface IDiscoveredPrinter
	{
		string Address { get; }
	}

	public interface IDiscoveredPrinterBluetooth : IDiscoveredPrinter
	{
		string FriendlyName { get; }
	}

	public interface IDiscoveryHandler
	{
		void DiscoveryError(string message);
		void DiscoveryFinished();
		void FoundPrinter(IDiscoveredPrinter discoveredPrinter);
	}

	public interface IBluetoothDiscoverer
	{
		void FindPrinters(object context, IDiscoveryHandler handler);
	}
}
