/*
 * Checks receipt output: Zebra printing, where the ZPL sent to a Bluetooth printer is read from
 * printer-<address>.prn in app.Dir; network printing, which writes Receipt-N.html; e-mailing a
 * receipt; and the printer choice saved in settings.json. AppDriver's printers argument lists the
 * Bluetooth printers in range. PayParking and SellCredit run whole flows from the menu and return
 * the receipt screen, and ReceiptNo extracts its number. ChooseZebra picks the first listed Zebra
 * printer on the printer settings page.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ParkByAgent.Tests
{
	// Printing (Zebra over Bluetooth, network) and e-mailing a receipt, and choosing the printer.
	public class PrintTests
	{
		/// <summary>
		/// The part before "=" names the .prn file and the saved printerAddress; the part after is
		/// the model shown in the printer list.
		/// </summary>
		const string Zq520 = "AC3FA4010203=ZQ520";

		// Pays 30 minutes of parking for WXY1234 near Jalan Melati (council MBSI); returns the receipt.
		static string PayParking(AppDriver app)
		{
			// Relies on the default GPS detecting Jalan Melati and on the default 30-minute
			// duration.
			return app.Run("menu", "row menuListView 1", "type vehicleNoText wxy 1234", "tap searchButton", "tap skipButton",
				"row profileListView 0", "tap payButton", "tap confirmButton");
		}

		// Sells RM 1 of credit to the member; returns the receipt.
		static string SellCredit(AppDriver app, string member)
		{
			// Menu row 2 is the credit sale. The member may be given by e-mail or by mobile
			// number.
			return app.Run("menu", "row menuListView 2", "type memberText " + member, "type creditText 1", "tap payButton", "tap confirmButton");
		}

		/// <summary>
		/// Returns an empty string when the screen shows no receipt number.
		/// </summary>
		static string ReceiptNo(string screen) => Regex.Match(screen, @"No\. Resit \| (\S+)").Groups[1].Value;

		/// <summary>
		/// File.ReadAllText throws if nothing was ever sent to this printer, which is why the first
		/// test checks File.Exists before calling it.
		/// </summary>
		static string Prn(AppDriver app) => File.ReadAllText(Path.Combine(app.Dir, "printer-AC3FA4010203.prn"));

		static string Settings(AppDriver app) => File.ReadAllText(Path.Combine(app.Dir, "settings.json"));

		// Selects the Zebra printer from SettingsPrinterPage.
		static string ChooseZebra(AppDriver app)
		{
			var screen = app.Run("tap zebraButton");
			Assert.Contains("ZebraSelectPrinterPage", screen);
			Assert.Contains("AC3FA4010203", screen);
			// Picks row 0; the callers expect to land back on SettingsPrinterPage with the printer
			// named.
			return app.Run("row printerListView 0");
		}

		[Fact]
		public void ZebraPrintingOfAParkingReceiptAfterChoosingThePrinter()
		{
			using (var app = new AppDriver(printers: Zq520))
			{
				app.Login();
				var receipt = PayParking(app);
				Assert.Contains("ReceiptPage", receipt);
				var number = ReceiptNo(receipt);
				Assert.StartsWith("RC", number);

				// No printer chosen: the printer settings open instead.
				Assert.Contains("SettingsPrinterPage", app.Run("tap printButton"));
				var screen = ChooseZebra(app);
				Assert.Contains("SettingsPrinterPage", screen);
				Assert.Contains("ZQ520 (AC3FA4010203)", screen);
				Assert.Contains("\"printerType\":\"Zebra\"", Settings(app));
				Assert.Contains("\"printerAddress\":\"AC3FA4010203\"", Settings(app));
				// Choosing the printer alone prints no label: either no .prn file exists, or it
				// holds no "^XA".
				Assert.False(File.Exists(Path.Combine(app.Dir, "printer-AC3FA4010203.prn")) && Prn(app).Contains("^XA"));

				screen = app.Run("back", "tap printButton");
				Assert.DoesNotContain("ALERT", screen);
				var prn = Prn(app);
				// Status check, the logos (council, footer) stored, the label, status check again.
				int status = prn.IndexOf("~HS"), logo = prn.IndexOf("~DYE:LOGO,P,P,"), footer = prn.IndexOf("~DYE:POWEREDBY,P,P,");
				int label = prn.IndexOf("^XA\n^MMT"), after = prn.LastIndexOf("~HS");
				// On failure, the message shows up to the first 400 characters of the output.
				Assert.True(status >= 0 && status < logo && logo < footer && footer < label && label < after, prn.Substring(0, Math.Min(prn.Length, 400)));
				// A PNG, drawn opaque, in hex.
				Assert.Matches(@"~DYE:LOGO,P,P,\d+,,89504E47[0-9A-F]+\^XZ", prn);
				Assert.Contains("^FDNo. Invois: " + number + "^FS", prn);
				Assert.Contains("^FDNo. Kenderaan^FS", prn);
				Assert.Contains("^FDWXY1234^FS", prn);
				Assert.Contains("^FDJalan Melati^FS", prn);
				Assert.Contains("^FDE-Kupon Parkir Letak Kereta^FS", prn);

				// The printer is out of range: nothing is sent.
				Environment.SetEnvironmentVariable("LINKOS_BLUETOOTH_PRINTERS", "");
				// The length is recorded so that any bytes appended by the failed print would
				// show.
				int length = prn.Length;
				screen = app.Do("tap printButton");
				Assert.Contains("ALERT \"Tidak Dapat Menyambung ke Pencetak\"", screen);
				// Nothing was added to the printer's file.
				Assert.Equal(length, Prn(app).Length);
			}
		}

		[Fact]
		public void NetworkPrintingOfACreditSaleReceiptWhenNoZebraIsInRange()
		{
			using (var app = new AppDriver())
			{
				app.Login();
				var number = ReceiptNo(SellCredit(app, "aisyah@example.com"));
				app.Run("tap printButton");
				var screen = app.Run("tap zebraButton");
				// The default driver lists no Bluetooth printer, so the Zebra list is empty with a
				// status message.
				Assert.Contains("statusLabel: Label \"Tiada peranti Bluetooth ditemui.\"", screen);
				Assert.DoesNotContain("[0]", screen);
				screen = app.Run("back", "tap networkButton");
				Assert.Contains("printerLabel: Label \"Pencetak rangkaian\"", screen);
				Assert.Contains("\"printerType\":\"Network\"", Settings(app));

				// Network printing stays on the receipt page, writes the first HTML receipt, and
				// produces no .prn file.
				Assert.Contains("ReceiptPage", app.Run("back", "tap printButton"));
				var html = File.ReadAllText(Path.Combine(app.Dir, "Receipt-1.html"));
				Assert.Contains("No. Resit: " + number, html);
				Assert.Contains("<td>Nama Pelanggan</td>", html);
				Assert.Contains("<td>Nur Aisyah binti Kamal</td>", html);
				Assert.Contains("<td>Jumlah e-Kredit</td>", html);
				Assert.Contains("/logo/header.png", html);
				Assert.Empty(Directory.GetFiles(app.Dir, "*.prn"));
			}
		}

		[Fact]
		public void EmailingAReceiptChecksTheAddressAndSendsItThroughMailToClient()
		{
			// The original writer is kept so finally can restore it, even if an assertion fails.
			var console = Console.Out;
			var mails = new StringWriter();
			try
			{
				using (var app = new AppDriver())
				{
					app.Login();
					var number = ReceiptNo(PayParking(app));
					// Redirected only after login and payment, so mails holds just what the e-mail
					// steps print.
					Console.SetOut(mails);

					// The parking receipt names no e-mail: the popup opens empty.
					var screen = app.Run("tap emailButton");
					Assert.Contains("emailText: Entry \"\"", screen);
					Assert.Contains("errorLabel: Label \"Sila masukkan alamat e-mel.\"", app.Run("tap sendButton"));
					app.Run("type emailText tan@example");
					// An address without a domain suffix is refused, and neither failed attempt
					// sent any mail.
					Assert.Contains("errorLabel: Label \"Sila masukkan alamat e-mel yang sah.\"", app.Run("tap sendButton"));
					Assert.DoesNotContain("[MAIL", mails.ToString());

					app.Run("type emailText tan@example.com");
					screen = app.Run("tap sendButton");
					// A valid address closes the popup, and a mail line names the receipt number.
					Assert.Contains("ALERT \"\" \"E-mel telah dihantar.\"", screen);
					Assert.DoesNotContain("PopupEmail", screen);
					Assert.Contains("[MAIL to tan@example.com] Receipt " + number, mails.ToString());
					app.Run("answer OK");

					// A credit sale to a member known by e-mail fills it in; one known by mobile does not.
					Assert.Contains("HomePage", app.Run("tap doneButton"));
					number = ReceiptNo(SellCredit(app, "aisyah@example.com"));
					// A member given by e-mail has that address filled in; below, a member given
					// by mobile does not.
					Assert.Contains("emailText: Entry \"aisyah@example.com\"", app.Run("tap emailButton"));
					Assert.Contains("E-mel telah dihantar.", app.Run("tap sendButton"));
					Assert.Contains("[MAIL to aisyah@example.com] Receipt " + number, mails.ToString());
					app.Run("answer OK", "tap doneButton");
					SellCredit(app, "0198765432");
					Assert.Contains("emailText: Entry \"\"", app.Run("tap emailButton"));
				}
			}
			finally
			{
				Console.SetOut(console);
			}
		}

		[Fact]
		public void ZplLayoutOfACouncilAndANonCouncilReceipt()
		{
			using (var app = new AppDriver(printers: Zq520))
			{
				app.Login();
				// The printer settings are reached here from the settings menu instead of through
				// a print button.
				app.Run("menu", "tap settingsButton", "tap printerButton");
				ChooseZebra(app);

				PayParking(app);
				app.Run("tap printButton");
				SellCredit(app, "aisyah@example.com");
				app.Run("tap printButton");
				// Splits the output at each occurrence of this marker. Skip(1) drops everything
				// before the first one, leaving one label per receipt: the parking receipt first,
				// then the credit sale.
				var labels = Regex.Split(Prn(app), "\u0010CT~~CD").Skip(1).ToArray();
				Assert.Equal(2, labels.Length);

				// Council receipt: 20 dots longer, the council's logo and address under the number.
				var council = labels[0];
				Assert.Contains("^LL0848\n", council);
				Assert.Contains("^FT60,38^A0N,23,24^FB480,1,0,C^FH^FDNo. Invois: ", council);
				Assert.Contains("^FO140,50^FB480,1,0,C,0^IME:LOGO.PNG^FS", council);
				Assert.Contains("^FO50,202^FB480,1,0,C,0^A0N,23, 24^FDMajlis Bandaraya Seri Indah^FS", council);
				Assert.Contains("^FO50,226^FB480,1,0,C,0^A0N,23, 24^FDMenara MBSI^FS", council);
				Assert.Contains("^FDTelefon: 03-55550000^FS", council);
				Assert.Contains("^FT220,828^IME:POWEREDBY.PNG^FS", council);
				// The backreference \1 makes the vehicle number share the y position of its
				// caption.
				Assert.Matches(@"\^FT24,(\d+)\^A0N,23,24\^FH\\\^FDNo\. Kenderaan\^FS\n\^FT230,\1\^A0N,23,24\^FB310,1,0,R\^FH\\\^FDWXY1234\^FS", council);

				// Non-council receipt: the company logo centred, the company info, rows from 392.
				var sale = labels[1];
				Assert.Contains("^LL0828\n", sale);
				Assert.Contains("^FDNo. Resit: ", sale);
				Assert.Contains("^FO250,50^FB480,1,0,C,0^IME:LOGO.PNG^FS", sale);
				// The company info is a two-line field block, where the council receipt used
				// one-line blocks.
				Assert.Contains("^FO50,202^FB480,2,0,C,0^A0N,23, 24^FD", sale);
				Assert.Contains("^FO50,252^FB480,1,0,C,0^A0N,26, 28^FDResit Rasmi^FS", sale);
				Assert.Contains("^FT24,392^A0N,23,24^FH\\^FDKod Pelanggan^FS\n^FT230,392^A0N,23,24^FB310,1,0,R^FH\\^FDaisyah@example.com^FS", sale);
				Assert.Contains("^FT220,808^IME:POWEREDBY.PNG^FS", sale);
				// The non-council label carries no council name at all.
				Assert.DoesNotContain("Majlis", sale);
			}
		}

		[Fact]
		public void ThePrinterTypeChosenDecidesWhereTheNextReceiptGoes()
		{
			using (var app = new AppDriver(printers: Zq520))
			{
				app.Login();
				// Network is chosen before any receipt is printed.
				app.Run("menu", "tap settingsButton", "tap printerButton", "tap networkButton");
				SellCredit(app, "aisyah@example.com");
				app.Run("tap printButton");
				// One HTML receipt and no ZPL after choosing network.
				Assert.Single(Directory.GetFiles(app.Dir, "Receipt-*.html"));
				Assert.Empty(Directory.GetFiles(app.Dir, "*.prn"));

				app.Run("menu", "tap settingsButton", "tap printerButton");
				// After switching to Zebra, the next receipt goes to the .prn file and no new HTML
				// receipt is written.
				Assert.Contains("ZQ520 (AC3FA4010203)", ChooseZebra(app));
				var number = ReceiptNo(SellCredit(app, "aisyah@example.com"));
				app.Run("tap printButton");
				Assert.Contains("^FDNo. Resit: " + number + "^FS", Prn(app));
				Assert.Single(Directory.GetFiles(app.Dir, "Receipt-*.html"));
			}
		}

		[Fact]
		public void AReceiptWithoutBackButtonWarnsOfLowCreditIgnoresBackAndDoneGoesHome()
		{
			using (var app = new AppDriver())
			{
				// agent2 holds 300 credits, below the alert threshold of 500.
				var screen = app.Login("agent2", "secret2");
				// Login may show an alert first; it is answered only if present.
				if (screen.Contains("ALERT")) app.Run("answer OK");
				screen = SellCredit(app, "aisyah@example.com");
				Assert.Contains("ReceiptPage", screen);
				Assert.Contains("ALERT \"Amaran Kredit Rendah\"", screen);
				app.Run("answer OK");
				// Back leaves the receipt page in place; only done returns home.
				Assert.Contains("ReceiptPage", app.Run("back"));
				Assert.Contains("HomePage", app.Run("tap doneButton"));
			}
		}
	}
}
