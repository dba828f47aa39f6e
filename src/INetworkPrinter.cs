namespace ParkByAgent
{
	/// <summary>
	/// Prints an HTML receipt through the device print service.
	/// </summary>
	public interface INetworkPrinter
	{
		void printHTML(string content);
	}
}
