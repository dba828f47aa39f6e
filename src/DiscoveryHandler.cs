/*
 * Relays a printer discovery's callbacks through static events: each IDiscoveryHandler method
 * raises its matching event with the handler as sender, and does nothing when no one has
 * subscribed. Because the events are static, every subscriber hears the results of every discovery
 * that reports to any instance, including the shared Current.
 */
using LinkOS.Plugin.Abstractions;

namespace ParkByAgent
{
	/// <summary>
	/// Receives the results of a printer discovery and passes them on through static events.
	/// </summary>
	public class DiscoveryHandler : IDiscoveryHandler
	{
		public delegate void DiscoveryErrorHandler(object sender, string message);
		public delegate void DiscoveryFinishedHandler(object sender);
		public delegate void FoundPrinterHandler(object sender, IDiscoveredPrinter discoveredPrinter);

		public static event DiscoveryErrorHandler OnDiscoveryError;
		public static event DiscoveryFinishedHandler OnDiscoveryFinished;
		public static event FoundPrinterHandler OnFoundPrinter;

		public static IDiscoveryHandler Current { get; } = new DiscoveryHandler();

		public void DiscoveryError(string message)
		{
			OnDiscoveryError?.Invoke(this, message);
		}

		public void DiscoveryFinished()
		{
			OnDiscoveryFinished?.Invoke(this);
		}

		public void FoundPrinter(IDiscoveredPrinter discoveredPrinter)
		{
			OnFoundPrinter?.Invoke(this, discoveredPrinter);
		}
	}
}
