// Stand-in for the LinkOS.Plugin package (Zebra's Link-OS SDK): a printer on an open connection
// and its status, read with the ZPL host status query ~HS.
using System;
using System.Linq;
using System.Text;
using LinkOS.Plugin.Abstractions;

namespace LinkOS.Plugin
{
	public class ZebraPrinterFactory : IZebraPrinterFactory
	{
		public static IZebraPrinterFactory Current { get; } = new ZebraPrinterFactory();

		public IZebraPrinter GetInstance(IConnection connection)
		{
			return new ZebraPrinter(connection);
		}
	}

	class ZebraPrinter : IZebraPrinter
	{
		readonly IConnection connection;

		public ZebraPrinter(IConnection connection)
		{
			this.connection = connection;
		}

		public IPrinterStatus GetCurrentStatus()
		{
			var response = Encoding.UTF8.GetString(connection.SendAndWaitForResponse(Encoding.UTF8.GetBytes("~HS\r\n"), 5000, 500, null));
			var lines = response.Split(new[] { '\u0002', '\u0003', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
				.Select(l => l.Split(',')).ToArray();
			if (lines.Length < 2 || lines[0].Length < 3 || lines[1].Length < 3)
				throw new InvalidOperationException("Malformed status response");
			return new PrinterStatus(lines[0][1] == "1", lines[0][2] == "1", lines[1][2] == "1");
		}
	}

	class PrinterStatus : IPrinterStatus
	{
		public PrinterStatus(bool paperOut, bool paused, bool headOpen)
		{
			IsPaperOut = paperOut;
			IsPaused = paused;
			IsHeadOpen = headOpen;
		}

		public bool IsHeadOpen { get; }
		public bool IsPaperOut { get; }
		public bool IsPaused { get; }
		/// <summary>
		/// Readiness here rests only on the head, paper and pause flags; the SDK's status also
		/// weighs conditions such as ribbon out or an overheated head.
		/// </summary>
		public bool IsReadyToPrint => !IsHeadOpen && !IsPaperOut && !IsPaused;

		public string Status
		{
			get
			{
				if (IsHeadOpen) return "Head Open";
				if (IsPaperOut) return "Paper Out";
				if (IsPaused) return "Paused";
				return "Ready";
			}
		}
	}
}
