// Job: transaction history and its receipts (TransactionHistoryPage, readTransactionHistory,
// readTransactionDetails, ReceiptPage with its back button), from the Host's start, signed in.
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using ParkByAgent.Translation;
using Xunit;

namespace ParkByAgent.Tests
{
	/// <summary>
	/// Opens receipts from the transaction history list, checking the grouping by day, one receipt
	/// per kind of transaction, e-mailing and printing.
	/// </summary>
	public class TransactionHistoryTests
	{
		/// <summary>
		/// Menu row 8 is the transaction history; the returned screen text is also used to find row
		/// indexes.
		/// </summary>
		static string OpenHistory(AppDriver app) => app.Run("menu", "row menuListView 8");

		// Taps the history row whose text holds the given reference number; returns the screen.
		static string Open(AppDriver app, string screen, string referenceNo)
		{
			// Finds the screen line for the reference number; First throws, failing the test, if
			// no row holds it.
			var line = screen.Split('\n').First(l => l.Contains("] " + referenceNo + " |")).Trim();
			// The row index sits between the leading bracket and the first closing bracket, so
			// "[3] RC123 | …" trimmed gives "3".
			return app.Run("row historyListView " + line.Substring(1, line.IndexOf(']') - 1));
		}

		[Fact]
		public void OpensPaidSummonsReceiptFromHistoryAndEmailsIt()
		{
			using (var app = new AppDriver())
			{
				app.Login();
				// Paying through the API first puts a known receipt into the history before the
				// page is opened.
				var receiptNo = (string)app.Api("paySummon", "summon_id=9001")["data"]["receiptNo"];
				var screen = Open(app, OpenHistory(app), receiptNo);
				// The title combines the compound number with its vehicle number.
				Assert.Contains("NavigationPage > ReceiptPage title \"Compound MBSI2024000123 (WXY1234)\"", screen);
				Assert.Contains(AppResources.ReceiptNo + " | " + receiptNo, screen);
				Assert.Contains(AppResources.CompoundNo + " | MBSI2024000123", screen);
				Assert.Contains(AppResources.TotalCredits + " | 3000", screen);

				// The receipt's TransactionType (PayCompound) lets the server find it to e-mail.
				screen = app.Run("tap emailButton", "type emailText aisyah@example.com", "tap sendButton");
				Assert.Contains(AppResources.EmailSent, screen);

				// With its back button, back returns to the history.
				screen = app.Run("answer OK", "back");
				// Back from the receipt returns to the history page, not to the home page.
				Assert.Contains("NavigationPage > TransactionHistoryPage", screen);
			}
		}

		[Fact]
		public void GroupsByDayNewestFirstAndShowsNoResultWhenEmpty()
		{
			using (var app = new AppDriver())
			{
				app.Login();
				var culture = AppResources.Culture;
				var screen = OpenHistory(app);
				// Seeded: 5001 paid 30 minutes ago, 5002 paid 25 hours ago.
				int today = screen.IndexOf("-- " + DateTime.Now.AddMinutes(-30).ToString("dd MMMM yyyy", culture) + "\n");
				// 1500 minutes is 25 hours, so the second seeded payment always falls on the day
				// before the first.
				int yesterday = screen.IndexOf("-- " + DateTime.Now.AddMinutes(-1500).ToString("dd MMMM yyyy", culture) + "\n");
				// A positive index means today's heading follows other text, and a larger index
				// for yesterday means the newest day is listed first.
				Assert.True(today > 0 && yesterday > today, screen);
				// The text between the two headings holds only today's rows, so each payment is
				// checked under its own day.
				Assert.Contains("Parking WXY1234", screen.Substring(today, yesterday - today));
				Assert.Contains("Parking PKM5566", screen.Substring(yesterday));
			}
			using (var app = new AppDriver())
			{
				app.Login("agent2", "secret2");
				// agent2's login raises the low-credit alert, which must be answered before the
				// menu opens.
				var screen = app.Run("answer OK", "menu", "row menuListView 8");
				Assert.Contains(AppResources.NoResultFound, screen);
			}
		}

		[Fact]
		public void EachKindOpensItsReceiptRows()
		{
			using (var app = new AppDriver())
			{
				app.Login();
				string day(int months) => DateTime.Today.AddMonths(months).ToString("yyyy-MM-dd");
				// Some calls return the receipt number under data and others return a top-level
				// referenceNo; either serves as the history key.
				string No(JsonNode reply) => (string)(reply["data"]["receiptNo"] ?? reply["referenceNo"]);
				// A 60-minute extension shows as 01:00 and costs 80 credits, which is RM 0.80 at
				// 100 credits to the ringgit.
				var extension = No(app.Api("extendParking", "fk_parking=5001&duration=60"));
				var sale = No(app.Api("sellCredit", "email=aisyah@example.com&credit=1000"));
				var bay = No(app.Api("applyReserveBay", "fk_member=1&fk_area=101&fk_council=1&fk_councilrates=21&period=1&startDate=" + day(0)
					+ "&transactionInfo=" + Uri.EscapeDataString("{\"bay\":\"B20\",\"registrationNo\":\"RC-77\"}")));
				var bayExtension = No(app.Api("extendReserveBay", "id=8001&period=1"));
				var permit = No(app.Api("addPermit", "permits=" + Uri.EscapeDataString("[{\"permitDuration\":1,\"fk_member\":1,\"fk_area\":101,\"fk_council\":1,"
					+ "\"fk_councilrates\":11,\"vehicleNo\":\"BKL88\",\"startDate\":\"" + day(0) + "\",\"endDate\":\"" + day(1) + "\"}]")));
				var history = OpenHistory(app);

				// The same history screen text is reused for every lookup, so each check must
				// return to the history with back.
				void Check(string receiptNo, params string[] rows)
				{
					var screen = Open(app, history, receiptNo);
					Assert.Contains("NavigationPage > ReceiptPage", screen);
					foreach (var row in rows)
						Assert.Contains(row, screen);
					app.Run("back");
				}
				Check(extension, AppResources.Extend + " | 01:00", AppResources.TotalCredits + " | 80", AppResources.TotalAmount + " | RM 0.80");
				// The sale of 1000 credits takes the member from 1500 to 2500.
				Check(sale, AppResources.EmailOrMobile + " | aisyah@example.com", AppResources.PreviousBalance + " | 1500 " + AppResources.Credits,
					AppResources.CurrentBalance + " | 2500 " + AppResources.Credits);
				// Its slip, printed from the history, carries the sale's credits as the live one does.
				Open(app, history, sale);
				// The print button is tapped twice, first through the network option, and the slip
				// is written as Receipt-1.html in the driver's folder.
				app.Run("tap printButton", "tap networkButton", "back", "tap printButton", "back");
				Assert.Matches(@"<td>Jumlah e-Kredit</td>\s*<td>:</td>\s*<td>1000</td>", File.ReadAllText(Path.Combine(app.Dir, "Receipt-1.html")));
				// A bay applied with a registration number in transactionInfo shows as Commercial,
				// and the purpose row is present with no value.
				Check(bay, AppResources.Type + " | " + AppResources.Commercial, AppResources.BayNumber + " | B20", AppResources.Purpose + " | ",
					AppResources.TotalCredits + " | 30000", AppResources.StartDate + " | " + DateTime.Today.ToString("dd/MM/yyyy"));
				Check(bayExtension, AppResources.Type + " | " + AppResources.Personal, AppResources.BayNumber + " | B12",
					AppResources.LocationLabel.Replace(":", "") + " | Pusat Bandar Seri Indah");
				// A permit receipt is matched by its labels and its vehicle row rather than by
				// label and value pairs.
				Check(permit, "receiptNoLabel: Label \"" + permit + "\"", "memberLabel: Label \"aisyah@example.com\"", "[0] BKL88 | Jalan Melati");
			}
		}
	}
}
