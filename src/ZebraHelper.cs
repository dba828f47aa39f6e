using System.Text;
using LinkOS.Plugin;
using LinkOS.Plugin.Abstractions;

namespace ParkByAgent
{
	/// <summary>
	/// Checks a Zebra printer on an open connection: its command language and its status before and
	/// after a label is sent.
	/// </summary>
	public static class ZebraHelper
	{
		const string GetLanguage = "! U1 getvar \"device.languages\"\r\n";
		const string SetLanguageZPL = "! U1 setvar \"device.languages\" \"zpl\"\r\n";

		/// <summary>
		/// True when the printer runs ZPL. A printer in another language is switched to ZPL first.
		/// </summary>
		public static bool CheckPrinterLanguage(IConnection connection)
		{
			if (ReadLanguage(connection).Contains("zpl"))
				return true;

			connection.Write(Encoding.UTF8.GetBytes(SetLanguageZPL));
			return ReadLanguage(connection).Contains("zpl");
		}

		public static bool PreCheckPrinterStatus(IConnection connection, out IPrinterStatus status)
		{
			status = ZebraPrinterFactory.Current.GetInstance(connection).GetCurrentStatus();
			return status.IsReadyToPrint;
		}

		public static bool PostPrintCheckStatus(IConnection connection, out IPrinterStatus status)
		{
			status = ZebraPrinterFactory.Current.GetInstance(connection).GetCurrentStatus();
			return status.IsReadyToPrint;
		}

		static string ReadLanguage(IConnection connection)
		{
			var response = connection.SendAndWaitForResponse(Encoding.UTF8.GetBytes(GetLanguage), 5000, 500, null);
			return Encoding.UTF8.GetString(response).ToLowerInvariant();
		}
	}
}
