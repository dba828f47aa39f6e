// Job: find and pay a summons (SummonPage, PopupSearchCompound, SummonListPage, SummonDetailsPage,
// paySummon and its ReceiptPage), from the Host's start, signed in.
using System;
using System.Text.Json.Nodes;
using ParkByAgent.Translation;
using Xunit;

namespace ParkByAgent.Tests
{
	public class SummonTests
	{
		static string OpenSummonPage(AppDriver app)
		{
			app.Login();
			return app.Run("menu", "row menuListView 6");
		}

		[Fact]
		public void CompoundSearchPaysAndShowsReceipt()
		{
			using (var app = new AppDriver())
			{
				Assert.Contains("SummonPage", OpenSummonPage(app));
				var screen = app.Run("tap compoundButton", "type searchText MBSI2024000123", "tap okButton");
				Assert.Contains("NavigationPage > SummonDetailsPage", screen);
				Assert.Contains("\"RM30 (3000 " + AppResources.Credits + ")\"", screen);

				screen = app.Run("tap payButton");
				Assert.Contains(AppResources.PaySummonNow, screen);
				screen = app.Run("answer OK");
				Assert.Contains("NavigationPage > ReceiptPage", screen);
				Assert.Contains(AppResources.CompoundNo + " | MBSI2024000123", screen);
				Assert.Contains(AppResources.TotalCredits + " | 3000", screen);
				Assert.DoesNotContain("CRASH", screen);

				// The server charged the agent and the local balance follows; the compound is paid.
				Assert.Equal(497000, (int)app.Api("readCreditBalance", "")["data"]["creditBalance"]);
				Assert.Equal(497000, Config.Balance);
				Assert.Equal("0", (string)app.Api("findSummon", "compoundNo=MBSI2024000123")["status"]);
			}
		}

		[Fact]
		public void ScanSplitsCompoundFromVehicleAndNotFoundScansAgain()
		{
			using (var app = new AppDriver())
			{
				OpenSummonPage(app);
				// 14 characters: a compound number, straight to its details.
				var screen = app.Run("scan zxing MBSI2024000123");
				Assert.Contains("NavigationPage > SummonDetailsPage", screen);
				Assert.Contains("\"MBSI2024000123\"", screen);

				// 13 characters: searched as a vehicle number, which no summons has.
				screen = app.Run("back", "scan zxing MBSI202400012");
				Assert.Contains(AppResources.NoResultFound, screen);
				screen = app.Run("answer OK");
				Assert.Contains("NavigationPage > SummonPage", screen);
				Assert.Contains("zxing: Scanner scanning", screen);

				// The vehicle button searches a plate: its unpaid summonses in a list.
				screen = app.Run("tap vehicleButton", "type searchText WXY1234", "tap okButton");
				Assert.Contains("NavigationPage > SummonListPage", screen);
				Assert.Contains("vehicleLabel: Label \"WXY1234\"", screen);
				Assert.Contains("[0] " + AppResources.CompoundNo + " | MBSI2024000123", screen);
				Assert.Contains("[1] " + AppResources.CompoundNo + " | MBSI2024000456", screen);

				// A tap opens the details; Pay shows only where the summons allows payment.
				screen = app.Run("row summonListView 1");
				Assert.Contains("\"MBSI2024000456\"", screen);
				Assert.Contains("payButton: Button \"" + AppResources.Pay + "\" (hidden)", screen);
				screen = app.Run("back", "row summonListView 0");
				Assert.Contains("payButton: Button \"" + AppResources.Pay + "\"\n", screen);
			}
		}

		[Fact]
		public void PayWithoutEnoughCreditOffersTopupAndChargesNothing()
		{
			using (var app = new AppDriver())
			{
				// agent2 holds 300 credits: the home page warns of the low balance first.
				app.Login("agent2", "secret2");
				app.Run("answer OK", "menu", "row menuListView 6");
				app.Run("scan zxing MPTJ2024000789", "tap payButton", "answer OK");
				var screen = app.Do("show");
				Assert.Contains(AppResources.NotEnoughCredit, screen);
				Assert.Contains(AppResources.WouldYouTopupNow, screen);
				screen = app.Run("answer " + AppResources.Cancel);
				Assert.Contains("NavigationPage > SummonDetailsPage", screen);
				Assert.Equal(300, (int)app.Api("readCreditBalance", "")["data"]["creditBalance"]);
				Assert.Equal("1", (string)app.Api("findSummon", "compoundNo=MPTJ2024000789")["status"]);
			}
		}
	}
}
