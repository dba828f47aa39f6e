using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace ParkByAgent.Tests
{
	// E-permits for a member (menu e-Permit: ePermitPage -> ePermitSelectVehiclePage ->
	// ePermitExtendPage / ePermitAddPage -> ePermitDetailsPage -> ePermitConfirmPage -> ReceiptPage).
	public class EPermitTests
	{
		const string Printer = "AC3FA4010203";

		/// <summary>
		/// Reads the signed-in agent's balance from the API rather than from the screen, so a
		/// charge is checked where it is stored.
		/// </summary>
		static int Balance(AppDriver app) => (int)app.Api("readCreditBalance")["data"]["creditBalance"];

		/// <summary>
		/// The permits the API lists for member=1; the tests count them and read their endDate.
		/// </summary>
		static JsonArray Permits(AppDriver app) => app.Api("listPermitByMember", "member=1")["data"]["permits"].AsArray();

		// On ePermitAddPage: a new permit for the vehicle of that picker row, at the detected area
		// (Jalan Melati, MBSI), for months.
		static string AddPermit(AppDriver app, int vehicle, int months) =>
			app.Run("tap addPermitButton", "tap vehicleNoLabel", $"pick vehiclePicker {vehicle}", "tap durationLabel", $"pick durationPicker {months - 1}", "tap confirmButton");

		/// <summary>
		/// Polls every 50 ms, up to 200 times (about 10 s), until the file exists and holds the
		/// "Powered by" footer text, so a half-written job is not read. After the last try it reads
		/// the file anyway, so a file that is still missing throws out of File.ReadAllText and
		/// fails the test.
		/// </summary>
		static string WaitForPrint(AppDriver app)
		{
			var file = Path.Combine(app.Dir, $"printer-{Printer}.prn");
			for (int i = 0; i < 200 && !(File.Exists(file) && File.ReadAllText(file).Contains("Powered by")); i++)
				Thread.Sleep(50);
			return File.ReadAllText(file);
		}

		/// <summary>
		/// Buys three new permits in one payment (BKL88 at the detected area, WXY1234 in a council
		/// of another state, WXY1234 again at Jalan Melati) and then prints the receipt.
		/// </summary>
		[Fact]
		public void NewPermitsInTwoCouncilsReachTheReceiptAndEveryPermitIsPrinted()
		{
			using (var app = new AppDriver(printers: Printer + "=ZQ520"))
			{
				app.Login();
				// Menu row 3 opens ePermitPage. Ticking both of the member's vehicles leads to
				// ePermitExtendPage, which lists WXY1234's existing permit.
				var screen = app.Run("menu", "row menuListView 3", "type searchText aisyah@example.com", "tap searchButton", "check vehicleListView 0 true", "check vehicleListView 1 true", "tap nextButton");
				Assert.Contains("ePermitExtendPage", screen);
				Assert.Contains("WXY1234 | MBSI | Jalan Melati", screen);
				Assert.Contains("ePermitAddPage", app.Run("tap addPermitButton"));

				// AddPermit picks durationPicker row months - 1, so 1 month is row 0; the new
				// BKL88 permit shows in row 0, switched on.
				Assert.Contains("[0] Switch True | BKL88 | Jalan Melati", AddPermit(app, 1, 1));
				// WXY1234 in Pulau Pinang: state, council and area chosen by hand.
				app.Run("tap addPermitButton", "tap stateLabel", "pick statePicker 1", "tap selectedOperatorLabel", "pick councilPicker 0", "tap locationLabel");
				screen = app.Run("row areaListView 0", "tap vehicleNoLabel", "pick vehiclePicker 0", "tap durationLabel", "pick durationPicker 0");
				Assert.Contains("locationLabel: Label \"Lebuh Pantai\"", screen);
				// 6000 is this one-month permit at Lebuh Pantai; with the two Jalan Melati permits
				// it makes up the 30000 total checked below.
				Assert.Contains("totalCreditLabel: Label \"6000\"", screen);
				app.Run("tap confirmButton");
				screen = AddPermit(app, 0, 2);
				Assert.Contains("[2] Switch True | WXY1234 | Jalan Melati", screen);

				screen = app.Run("tap nextButton");
				Assert.Contains("ePermitConfirmPage", screen);
				Assert.Contains("totalCreditLabel: Label \"30000\"", screen);
				// Sahkan confirms the payment dialog.
				screen = app.Run("tap payButton", "answer Sahkan");
				Assert.Contains("ReceiptPage", screen);
				// Each permit is named by vehicle and council code in list order; the Lebuh Pantai
				// permit shows under MPTJ.
				Assert.Contains("descriptionLabel: Label \"Permit BKL88 (MBSI), WXY1234 (MPTJ), WXY1234 (MBSI)\"", screen);
				Assert.Contains("[1] WXY1234 | Lebuh Pantai", screen);
				Assert.Contains("[2] WXY1234 | Jalan Melati", screen);
				// 500000 less the 30000 total.
				Assert.Equal(470000, Balance(app));
				// The member's one existing permit plus the three bought here.
				Assert.Equal(4, Permits(app).Count);

				// No printer was chosen when the receipt was made: one is chosen, then printed.
				app.Run("tap printButton", "tap zebraButton", "row printerListView 0", "back", "tap printButton");
				var prn = WaitForPrint(app);
				// Cuts from the start of the label format, so the searches below skip what
				// precedes it; the image download is checked on the whole file instead.
				var label = prn.Substring(prn.IndexOf("^XA\n^MMT"));
				// Each permit's block, with its own council's logo and address.
				Assert.Equal(new[] { "BKL88", "WXY1234", "WXY1234" }, Regex.Matches(label, @"FDNombor Kenderaan\^FS\n[^\n]*\^FD([^\^]+)\^FS").Select(m => m.Groups[1].Value));
				// ^IME:NAME.PNG recalls a stored image: one council logo per block, then the
				// footer's POWEREDBY.
				Assert.Equal(new[] { "MBSI", "MPTJ", "MBSI", "POWEREDBY" }, Regex.Matches(label, @"\^IME:(\w+)\.PNG").Select(m => m.Groups[1].Value));
				Assert.Equal(new[] { "Majlis Bandaraya Seri Indah", "Majlis Perbandaran Tanjung Jaya", "Majlis Bandaraya Seri Indah" }, Regex.Matches(label, @"\^FD(Majlis [^\^]+)\^FS").Select(m => m.Groups[1].Value));
				// MPTJ's logo is downloaded to the printer with ~DY in the same job.
				Assert.Contains("~DYE:MPTJ,P,P,", prn);
				// The last block ends above the footer of the label.
				int height = int.Parse(Regex.Match(label, @"\^LL0(\d+)").Groups[1].Value);
				// Every ^FT field at x 24 must start more than 43 above that length; with 900 the
				// largest must be under 857.
				Assert.True(Regex.Matches(label, @"\^FT24,(\d+)").Max(m => int.Parse(m.Groups[1].Value)) < height - 20 - 23);
			}
		}

		/// <summary>
		/// Extends WXY1234's existing permit by two months, after adding a new vehicle to the
		/// member on the way.
		/// </summary>
		[Fact]
		public void ExtensionStartsAfterTheEndAndReachesTheReceipt()
		{
			using (var app = new AppDriver())
			{
				app.Login();
				// Read before the extension, because the expected start is derived from it.
				string end = (string)Permits(app)[0]["endDate"];
				// A vehicle added on the way is registered to the member and listed switched on; it has
				// no permit to extend.
				app.Run("menu", "row menuListView 3", "type searchText 0123456789", "tap searchButton", "tap addVehicleButton", "type vehicleText VAN 77", "type descText Van");
				Assert.Contains("[2] Switch True | VAN77 | Van", app.Run("tap confirmButton"));
				Assert.Contains("VAN77", app.Api("findMember", "email=aisyah@example.com").ToJsonString());
				var screen = app.Run("check vehicleListView 0 true", "tap nextButton");
				// Only the existing WXY1234 permit is offered, switched off until it is edited.
				Assert.Contains("[0] Switch False | WXY1234 | MBSI | Jalan Melati", screen);
				Assert.DoesNotContain("[1]", screen);
				screen = app.Run("row ePermitListView 0", "tap durationLabel", "pick durationPicker 1");
				// The extension starts the day after the stored end. A permit ending on the 10th
				// starts again on the 11th, and two months later ends on the 10th (AddMonths(2)
				// then one day back).
				var start = DateTime.Parse(end).AddDays(1);
				Assert.Contains($"startDatePicker: DatePicker {start:yyyy-MM-dd}", screen);
				Assert.Contains($"Tarikh Tamat: {start.AddMonths(2).AddDays(-1):dd/MM/yyyy}", screen);
				// 16000 credits for the two months; the receipt line shows the same amount as RM
				// 160.00.
				Assert.Contains("totalCreditLabel: Label \"16000\"", screen);
				Assert.Contains("[0] Switch True | WXY1234", app.Run("tap confirmButton"));
				// Opened again before confirming, it still starts the day after its original end.
				screen = app.Run("row ePermitListView 0", "tap durationLabel", "pick durationPicker 1");
				Assert.Contains($"startDatePicker: DatePicker {start:yyyy-MM-dd}", screen);
				app.Run("tap confirmButton");

				Assert.Contains("totalCreditLabel: Label \"16000\"", app.Run("tap nextButton"));
				screen = app.Run("tap payButton", "answer Sahkan");
				Assert.Contains("ReceiptPage", screen);
				Assert.Contains("descriptionLabel: Label \"Permit extension WXY1234 (MBSI)\"", screen);
				Assert.Contains($"[0] WXY1234 | Jalan Melati | {start:dd/MM/yyyy}  | {start.AddMonths(2).AddDays(-1):dd/MM/yyyy}  | RM 160.00", screen);
				// 500000 less 16000.
				Assert.Equal(484000, Balance(app));
				var permits = Permits(app);
				// The extension moves the existing permit's end; no new permit is added.
				Assert.Single(permits);
				Assert.Equal(start.AddMonths(2).AddDays(-1), DateTime.Parse((string)permits[0]["endDate"]));
			}
		}

		/// <summary>
		/// Buys a gated permit and checks that reopening it restores the gated type, the operator
		/// and the area.
		/// </summary>
		[Fact]
		public void GatedPermitReachesItsReceiptAndReopensWithItsOperator()
		{
			using (var app = new AppDriver())
			{
				app.Login();
				// On the extend page addPermitButton opens ePermitAddPage; the second tap starts a
				// new permit there.
				app.Run("menu", "row menuListView 3", "type searchText aisyah@example.com", "tap searchButton", "check vehicleListView 0 true", "tap nextButton", "tap addPermitButton", "tap addPermitButton");
				// Gated: the operator GPK of Selangor and its area.
				var screen = app.Run("tap selectedParkingTypeLabel", "pick parkingTypePicker 1", "tap selectedOperatorLabel", "pick councilPicker 0", "tap locationLabel", "row areaListView 0",
					"tap vehicleNoLabel", "pick vehiclePicker 0", "tap durationLabel", "pick durationPicker 1");
				Assert.Contains("locationLabel: Label \"Menara Gerbang\"", screen);
				// 30000 for two months (durationPicker row 1).
				Assert.Contains("totalCreditLabel: Label \"30000\"", screen);
				screen = app.Run("tap confirmButton", "tap nextButton", "tap payButton", "answer Sahkan");
				Assert.Contains("ReceiptPage", screen);
				Assert.Contains("descriptionLabel: Label \"Permit WXY1234 (GPK)\"", screen);
				Assert.Contains("[0] WXY1234 | Menara Gerbang", screen);
				// 500000 less 30000.
				Assert.Equal(470000, Balance(app));

				// Opened again to extend it, it shows the gated type with its operator.
				screen = app.Run("tap doneButton", "menu", "row menuListView 3", "type searchText aisyah@example.com", "tap searchButton", "check vehicleListView 0 true", "tap nextButton");
				// The new permit's row is found by its GPK text rather than by a fixed index.
				var row = Regex.Match(screen, @"\[(\d)\] Switch False \| WXY1234 \| GPK").Groups[1].Value;
				screen = app.Run("row ePermitListView " + row);
				Assert.Contains("selectedParkingTypeLabel: Label \"E-Permit Berpalang\"", screen);
				Assert.Contains("selectedOperatorLabel: Label \"Gerbang Parkir\"", screen);
				Assert.Contains("locationLabel: Label \"Menara Gerbang\"", screen);
			}
		}

		/// <summary>
		/// Walks through each refusal from member search to payment for agent2, whose 300 credits
		/// cannot cover the total.
		/// </summary>
		[Fact]
		public void SearchAndSummaryChecksDuplicatesAndCreditTotal()
		{
			using (var app = new AppDriver())
			{
				Assert.Contains("ALERT \"Amaran Kredit Rendah\"", app.Login("agent2", "secret2"));
				Assert.Contains("ALERT \"\" \"Sila masukkan e-mel atau nombor telefon bimbit ahli.\"", app.Run("answer OK", "menu", "row menuListView 3", "tap searchButton"));
				Assert.Contains("ALERT \"\" \"Ahli tidak ditemui.\"", app.Run("answer OK", "type searchText 0111111111", "tap searchButton"));
				app.Run("answer OK", "type searchText aisyah@example.com", "tap searchButton");
				Assert.Contains("ALERT \"\" \"Sila pilih kenderaan.\"", app.Run("tap nextButton"));
				app.Run("answer OK", "check vehicleListView 0 true", "check vehicleListView 1 true", "tap nextButton");
				// Ticked vehicles are not enough: at least one permit must be switched on, both
				// here and again on ePermitAddPage.
				Assert.Contains("ALERT \"\" \"Sila pilih sekurang-kurangnya satu permit.\"", app.Run("tap nextButton"));
				app.Run("answer OK", "tap addPermitButton");
				Assert.Contains("ALERT \"\" \"Sila pilih sekurang-kurangnya satu permit.\"", app.Run("tap nextButton"));

				// A second permit for the same vehicle and council: the details page refuses it and
				// stays open; the summary refuses the two with the same start date.
				app.Run("answer OK");
				AddPermit(app, 1, 1);
				// A second BKL88 permit in the same council, this time for three months.
				var screen = AddPermit(app, 1, 3);
				Assert.Contains("ePermitDetailsPage", screen);
				Assert.Contains("ALERT \"Pertindihan Ditemui\" \"Permit untuk kenderaan dan majlis ini telah dipilih.\"", screen);
				app.Run("answer OK", "back");
				Assert.Contains("ALERT \"Pertindihan Ditemui\" \"Satu atau lebih permit mempunyai kenderaan, tarikh mula dan majlis yang sama.\"", app.Run("tap nextButton"));

				// Only the permits switched on count in the total.
				app.Run("answer OK", "check ePermitListView 1 false");
				AddPermit(app, 0, 2);
				screen = app.Run("tap nextButton");
				Assert.Contains("ePermitConfirmPage", screen);
				// 24000 is the sum of the permits left switched on.
				Assert.Contains("totalCreditLabel: Label \"24000\"", screen);
				// The total appears only in its label, not as any row's amount.
				Assert.DoesNotContain("| 24000", screen);

				// agent2 holds 300 credits: nothing is bought.
				Assert.Contains("ALERT \"Kredit Tidak Mencukupi\"", app.Run("tap payButton", "answer Sahkan"));
				// Batal dismisses the alert without buying.
				app.Run("answer Batal");
				// Nothing is charged, and the member still holds only the one permit.
				Assert.Equal(300, Balance(app));
				Assert.Single(Permits(app));
			}
		}
	}
}
