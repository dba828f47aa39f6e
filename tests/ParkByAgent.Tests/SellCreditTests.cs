/*
 * Sells credit to members from the Sell Credit page and checks the validation alerts, the confirm
 * popup, the receipt, and the balances held locally (Config.Balance) and on the server. Each test
 * signs in through OpenSellCredit, which clears the low-balance alert that agent2 gets. Pay then
 * fills member and amount and taps pay, returning the screen that follows.
 */
using System;
using System.Text.Json.Nodes;
using ParkByAgent.Translation;
using Xunit;

namespace ParkByAgent.Tests
{
	public class SellCreditTests
	{
		// What the API holds now, asked with the agent's token as the app would ask.
		static string Pay(AppDriver app, string member, string amount)
		{
			// Typing both fields replaces whatever an earlier call in the same test left in them.
			app.Run("type memberText " + member, "type creditText " + amount);
			return app.Do("tap payButton");
		}

		static void OpenSellCredit(AppDriver app, string user = "agent1", string password = "secret1")
		{
			// The low-credit alert appears only for some agents, so it is answered only when the
			// login screen shows it.
			if (app.Login(user, password).Contains(AppResources.LowCreditAlert))
				app.Do("answer OK");
			Assert.Contains("SellCreditPage", app.Run("menu", "row menuListView 2"));
		}

		[Fact]
		public void SellsCreditToMemberUpToReceipt()
		{
			using (var app = new AppDriver())
			{
				OpenSellCredit(app);
				var screen = Pay(app, "aisyah@example.com", "5");
				Assert.Contains("PopupConfirmPage (popup)", screen);
				Assert.Contains("Nur Aisyah binti Kamal", screen);
				// RM 5 is 500 credits, 100 credits to the ringgit.
				Assert.Contains("RM 5 (500 " + AppResources.Credits + ")", screen);

				screen = app.Do("tap confirmButton");
				Assert.Contains("NavigationPage > ReceiptPage", screen);
				Assert.Matches(AppResources.ReceiptNo + @" \| RC\d+", screen);
				Assert.Contains(AppResources.Name + " | Nur Aisyah binti Kamal", screen);
				Assert.Contains(AppResources.EmailOrMobile + " | aisyah@example.com", screen);
				Assert.Contains(AppResources.TotalAmount + " | RM 5.00", screen);
				// The member goes from 1500 to 2000 credits, the 500 just sold.
				Assert.Contains(AppResources.PreviousBalance + " | 1500 ", screen);
				Assert.Contains(AppResources.CurrentBalance + " | 2000 ", screen);

				// The agent's 500 credits come off both the local balance and the server's
				// balance, which must agree.
				Assert.Equal(499500, Config.Balance);
				Assert.Equal(2000, (int)app.Api("findMember", "email=aisyah@example.com")["data"]["creditBalance"]);
				Assert.Equal(499500, (int)app.Api("readCreditBalance", "")["data"]["creditBalance"]);
			}
		}

		[Fact]
		public void MemberAndAmountAreCheckedBeforeAnyLookup()
		{
			using (var app = new AppDriver())
			{
				OpenSellCredit(app);
				// An empty member field is refused before the amount is looked at.
				Assert.Contains($"ALERT \"\" \"{AppResources.EmailOrMobileRequired}\"", Pay(app, "", "5"));
				app.Do("answer OK");

				// Each refused amount gives the same alert, naming the allowed range of RM 1 to RM
				// 200.
				var invalid = $"ALERT \"{AppResources.InvalidAmount}\" \"{string.Format(AppResources.AmountRequirement, 1, 200)}\"";
				// Blank, non-numeric, fractional, zero, negative and above-range amounts all fail;
				// only whole ringgit between 1 and 200 pass.
				foreach (var amount in new[] { "", "abc", "1.5", "0", "-3", "201" })
				{
					Assert.Contains(invalid, Pay(app, "aisyah@example.com", amount));
					app.Do("answer OK");
				}
				// RM1 and RM200 are within the range.
				foreach (var amount in new[] { "1", "200" })
				{
					Assert.Contains("PopupConfirmPage (popup)", Pay(app, "aisyah@example.com", amount));
					Assert.Contains("SellCreditPage", app.Do("tap cancelButton"));
				}
				// Nothing was sold.
				Assert.Equal(1500, (int)app.Api("findMember", "email=aisyah@example.com")["data"]["creditBalance"]);
			}
		}

		[Fact]
		public void AmountOverTheAgentsBalanceOffersTopup()
		{
			// agent2 holds 300 credits: RM3 is just enough, RM4 is not.
			using (var app = new AppDriver())
			{
				// agent2 holds 300 credits: RM 3 is 300 credits and is accepted, while RM 4 is 400
				// credits and is not.
				OpenSellCredit(app, "agent2", "secret2");
				Assert.Contains("PopupConfirmPage (popup)", Pay(app, "aisyah@example.com", "3"));
				app.Do("tap cancelButton");

				var screen = Pay(app, "aisyah@example.com", "4");
				Assert.Contains($"ALERT \"{AppResources.NotEnoughCredit}\" \"{AppResources.WouldYouTopupNow}\" [{AppResources.Topup}] [{AppResources.Cancel}]", screen);
				Assert.DoesNotContain("PopupConfirmPage", screen);
				Assert.Contains("TopupPage", app.Do("answer " + AppResources.Topup));
				// Choosing top-up moves to the top-up page without charging, so the local balance
				// stays at 300.
				Assert.Equal(300, Config.Balance);
			}
		}

		[Fact]
		public void MemberIsLookedUpByEmailOrElseByMobile()
		{
			using (var app = new AppDriver())
			{
				OpenSellCredit(app);
				// Not an e-mail address, so it goes as a mobile number, and the receipt names the mobile.
				Assert.Contains("Tan Ah Kow", Pay(app, "019-876 5432", "2"));
				var screen = app.Do("tap confirmButton");
				// The mobile is sent with its dash and spaces removed, and the receipt shows it in
				// that form.
				Assert.Contains(AppResources.EmailOrMobile + " | 0198765432", screen);
				Assert.Equal(200, (int)app.Api("findMember", "email=tan@example.com")["data"]["creditBalance"]);

				app.Run("menu", "row menuListView 2");
				// An unknown e-mail, a string without a full domain, and an unknown mobile all end
				// in MemberNotFound before any confirm popup.
				foreach (var member in new[] { "nobody@example.com", "tan@example", "0100000000" })
				{
					screen = Pay(app, member, "2");
					Assert.Contains($"ALERT \"\" \"{AppResources.MemberNotFound}\"", screen);
					Assert.DoesNotContain("PopupConfirmPage", screen);
					app.Do("answer OK");
				}
			}
		}
	}
}
